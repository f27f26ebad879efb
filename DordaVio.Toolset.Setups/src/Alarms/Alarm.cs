/*
 * Models one alarm resource in a setup: its texts, enabled flag, trigger condition, guard times,
 * display channel with unit and decimal places, extra qualifiers, acknowledgement and threshold
 * adjustment options, and persist time. Each value lives in a static SmartProperty descriptor and
 * is read or written per instance through GetValue and SetValue. Each descriptor's change callback
 * calls an On...Changed method, which raises the public event and keeps derived state in step.
 * Hidden items derived from the alarm name (a status bit-field channel, three locked events,
 * channel requirements) are rebuilt on rename and after initialization. An AlarmInformation entry
 * sits in the setup's compilation cache while the alarm is in use, and Serialize and Deserialize
 * share one fixed field order tagged with a version number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Events;
using DordaVio.Toolset.Setups.Validators;


namespace DordaVio.Toolset.Setups.Alarms
{
    using BitField = DordaVio.Toolset.Setups.Channels.BitField;
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class Alarm : Resource
	{
		/// <summary>
		/// Written first by Serialize. Deserialize rejects any larger number and treats anything
		/// below 2 as data without the display unit and decimal-place fields.
		/// </summary>
		private const int s_currentPersistenceVersion = 2;
		/// <summary>
		/// Preferred rate given to the display channel requirement in the constructor. Missing it
		/// gives no error, because GiveErrorIfFailToMeetPreferredRate is false.
		/// </summary>
		private const int s_displayChannelRate = 5;
		/// <summary>
		/// Limit on Qualifiers.Count checked in OnValidate. A fifth qualifier gives a validation
		/// result, not an exception.
		/// </summary>
		private const int s_maxQualifiers = 4;
		/// <summary>
		/// Starting percentage for the threshold adjustment. UpdateThreshold also restores it when
		/// switching into Percentage mode with contents outside 0..100.
		/// </summary>
		private const double s_defaultAdjustmentPercentage = 10.0;
		/// <summary>
		/// Band passed to each of the three events built in CreateEvents.
		/// </summary>
		private const ushort s_eventBand = 0xfffc;
		public static readonly Guid LibraryCategory = new Guid("{E0D3DF57-2C41-42F9-9D6C-FF6C92B9EAE0}");

		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		static Alarm()
		{
			// Static field initializers run before this body, so both descriptors already exist
			// when they are linked here.
			s_displayChannel.LinkErrorsFrom(s_displayChannelRequirement);
		}

		/// <summary>
		/// The same instance for the alarm's whole life. CreateEvents fills its event keys,
		/// CreateStatusChannel its status channel key, and it is added to the compilation cache
		/// under m_registeredKey while the alarm is in use.
		/// </summary>
		private readonly AlarmInformation m_info = new AlarmInformation();

		public Alarm(String name)
			: base(name)
		{
			// Every per-instance value is seeded here because the getters only read the stores.
			// The event subscriptions at the end dereference Condition and ThresholdAdjustment, so
			// those must be stored first.
			s_shortText.SetValue(this, String.Empty);
			s_longText.SetValue(this, String.Empty);
			s_isEnabled.SetValue(this, true);
			s_condition.SetValue(this, new AlarmQualifier(true));
			// Both guard times start at 2000 ms, inside the 0..100000 ms range that OnValidate
			// accepts.
			s_guardTime.SetValue(this, TimeSpan.FromMilliseconds(2000d));
			s_retriggerGuardTime.SetValue(this, TimeSpan.FromMilliseconds(2000d));
			// This requirement reports an error while it has no key. OnDisplayChannelChanged and
			// Deserialize later set its Key from DisplayChannel.
			ChannelRequirement displayChannelRequirement = new ChannelRequirement(KeyValidation.ErrorWhenNoKey, FixedRequirements.None)
			{
				PreferredRateConstraintApplies = true,
				PreferredRate = s_displayChannelRate,
				GiveErrorIfFailToMeetPreferredRate = false,
				IsRequiredOnSystem = true
			};
			s_displayChannelRequirement.SetValue(this, displayChannelRequirement);
			// No unit and 2 decimal places until a display channel is chosen.
			// UpdateDisplayChannelUnit then replaces the unit with the one the channel database
			// gives.
			s_displayChannelUnit.SetValue(this, DordaVio.Unit.None);
			s_displayChannelDps.SetValue(this, 2);
			s_qualifiers.SetValue(this, new AlarmQualifierCollection());
			s_allowAcknowledgement.SetValue(this, true);
			s_adjustThreshold.SetValue(this, false);
			// Starts as 10 percent, matching the Percentage mode stored on the next line, so
			// UpdateThreshold has nothing to correct at first.
			s_thresholdAdjustment.SetValue(this, new VariableQuantityValue(DataType.S32)
			{
				Quantity = Quantity.Percentage,
				Unit = DordaVio.Unit.Percent,
				Contents = s_defaultAdjustmentPercentage
			});
			s_thresholdAdjustmentMode.SetValue(this, ThresholdAdjustmentMode.Percentage);
			// Both status requirements start without a key. CreateStatusChannel and
			// OnIsRequiredOnSystemChanged key them by the alarm name.
			s_statusChannelRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
			s_statusChannelOnSystemRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
			// The requirement that marks the Alarms core functionality as used by the setup, as
			// described at IsProtected.
			s_alarmFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement()
			{
				Key = new CoreFunctionalityKey(CoreFunctionality.Alarms)
			});
			s_persistTime.SetValue(this, new TimeSpan(0, 0, 0));

			// A change to the adjustment contents leads to revalidation. A change to the
			// condition's source, source type or value unit reruns UpdateThreshold and
			// UpdateThresholdDecimalPlaces.
			ThresholdAdjustment.ContentsChanged += OnThresholdAdjustmentContentsChanged;
			Condition.SourceChanged += OnConditionSourceChanged;
			Condition.SourceTypeChanged += OnConditionSourceChanged;
			Condition.Value.UnitChanged += OnConditionSourceChanged;
			// Events are named from the current name now and rebuilt in OnNameChanged. The status
			// channel is not built here because CreateStatusChannel does nothing before
			// initialization; OnInitialized builds it.
			CreateEvents();
		}

		/// <summary>
		/// Writes the version, then the base data, then each persisted property in a fixed order
		/// that Deserialize must read back in exactly the same order. Hidden properties such as the
		/// requirements, events and status channel are not written; they are rebuilt from the
		/// written values.
		/// </summary>
		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			writer.Write(s_currentPersistenceVersion);
			base.Serialize(writer);
			s_shortText.Write(this, writer);
			s_longText.Write(this, writer);
			s_isEnabled.Write(this, writer);
			s_condition.Write(this, writer);
			s_guardTime.Write(this, writer);
			s_retriggerGuardTime.Write(this, writer);
			s_displayChannel.Write(this, writer);
			s_qualifiers.Write(this, writer);
			s_allowAcknowledgement.Write(this, writer);
			s_adjustThreshold.Write(this, writer);
			s_thresholdAdjustment.Write(this, writer);
			s_thresholdAdjustmentMode.Write(this, writer);
			// Unit and decimal places come last. Version-1 data simply ends after the adjustment
			// mode, and Deserialize can stop there.
			s_displayChannelUnit.Write(this, writer);
			s_displayChannelDps.Write(this, writer);
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			// Example: a stream tagged 3 fails with IOException before any base data is read. A
			// stream tagged 1 or 2 is accepted.
			int persistenceVersion = reader.ReadInt32();
			if (persistenceVersion > s_currentPersistenceVersion)
			{
				throw new IOException(PersistenceVersionTooNew);
			}

			base.Deserialize(reader);
			s_shortText.Read(this, reader);
			s_longText.Read(this, reader);
			s_isEnabled.Read(this, reader);
			s_condition.Read(this, reader);
			s_guardTime.Read(this, reader);
			s_retriggerGuardTime.Read(this, reader);
			s_displayChannel.Read(this, reader);
			// The requirement key is not persisted, so it is restored from the display channel
			// that was just read.
			s_displayChannelRequirement.GetValue(this).Key = DisplayChannel;
			s_qualifiers.Read(this, reader);
			s_allowAcknowledgement.Read(this, reader);
			s_adjustThreshold.Read(this, reader);
			s_thresholdAdjustment.Read(this, reader);
			s_thresholdAdjustmentMode.Read(this, reader);
			// Pushes the persisted flag into base.IsEnabled explicitly, so the base enabled state
			// matches the stream.
			SetIsEnabled(s_isEnabled.GetValue(this));
			if (persistenceVersion >= 2)
			{
				s_displayChannelUnit.Read(this, reader);
				s_displayChannelDps.Read(this, reader);
			}
			else
			{
				// Version-1 data carries no unit. The flag makes HookupDisplayChannel derive the
				// unit once the display channel resolves in the setup.
				m_pendingStatusChannelUnitUpdate = true;
			}
		}

		public void Export(BinaryWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			// Uses the same null check as Serialize, then passes the whole alarm to the generic
			// factory export.
			SetupElementFactory<Alarm>.Export(writer, this);
		}

		/// <summary>
		/// Sealed, so no derived alarm type can report itself as protected.
		/// </summary>
		public sealed override bool IsProtected
		{
			get
			{
				// Alarms are a Core Functionality. Core Functionalities are special in SRS land and 
				// have special requirements. Specifically, there must exists a core functionality 
				// requirement for every core functionality that was used in a setup that has ever 
				// been deployed. This requirement denotes that a core functionality is required
				// for the setup to function. In order for an existing setup that has been deployed
				// before to be reconstructed from the database the requirement must exist, hence 
				// every core functionality must exist in the catalog. This means we have to generate 
				// them programmatically, which in turn means we have to allow them to be deleted.
				// This is a half baked solution for the effect that all core functionalities are a
				// separate case in the system.
				return false;
			}
		}

		public override String TypeName
		{
			get
			{
				return AlarmsResources.AlarmTypeName;
			}
		}

		/// <summary>
		/// Clears the earlier results for these properties before revalidating, so errors do not
		/// pile up across runs. Each problem is an Error for an enabled alarm and only a Warning
		/// for a disabled one; for example, a disabled alarm with empty short text gets a warning.
		/// Raising OnAllPropertiesChanged at the end lets listeners refresh every property after
		/// the error lists change.
		/// </summary>
		protected override void OnValidate()
		{
			this.ClearErrorsForProperty(s_shortText);
			this.ClearErrorsForProperty(s_longText);
			this.ClearErrorsForProperty(s_condition);
			this.ClearErrorsForProperty(s_guardTime);
			this.ClearErrorsForProperty(s_retriggerGuardTime);
			this.ClearErrorsForProperty(s_qualifiers);
			this.ClearErrorsForProperty(s_thresholdAdjustment);
			base.OnValidate();
			ValidationSeverity severity = IsEnabled ? ValidationSeverity.Error : ValidationSeverity.Warning;

			if (String.IsNullOrEmpty(ShortText))
			{
				AddErrorForProperty(s_shortText, new ValidationResult(this, AlarmsResources.ShortTextEmptyValidationError, severity));
			}

			if (String.IsNullOrEmpty(LongText))
			{
				AddErrorForProperty(s_longText, new ValidationResult(this, AlarmsResources.LongTextEmptyValidationError, severity));
			}

			// The condition validates itself; its results are not added through this method.
			Condition.Validate();
			// Inclusive range: 0 and 100000 ms pass, while 100001 ms or any negative span is
			// reported.
			if ((GuardTime.TotalMilliseconds < 0) || (GuardTime.TotalMilliseconds > 100000))
			{
				AddErrorForProperty(s_guardTime, new ValidationResult(this, AlarmsResources.GuardTimeInvalidValidationError, severity));
			}

			if ((RetriggerGuardTime.TotalMilliseconds < 0) || (RetriggerGuardTime.TotalMilliseconds > 100000))
			{
				AddErrorForProperty(s_retriggerGuardTime, new ValidationResult(this, AlarmsResources.RetriggerGuardTimeInvalidValidationError, severity));
			}

			// A negative adjustment is reported only when both acknowledgement and threshold
			// adjustment are on.
			if (AllowAcknowledgement && AdjustThreshold && ThresholdAdjustment.Contents < 0)
			{
				AddErrorForProperty(s_thresholdAdjustment, new ValidationResult(this, AlarmsResources.ThresholdAdjustmentMustBePositiveValidationError, severity));
			}

			if (Qualifiers.Count > s_maxQualifiers)
			{
				// The message is formatted with the limit, so it states 4.
				AddErrorForProperty(s_qualifiers, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, AlarmsResources.TooManyQualifiersValidationError, s_maxQualifiers), severity));
			}

			OnAllPropertiesChanged();
		}

		/// <summary>
		/// The status channel, the three events and the cache key are all derived from the name.
		/// The first two refresh m_info's keys before UpdateInformationCache moves the cache entry
		/// to the new AlarmKey, and the public event is raised last.
		/// </summary>
		protected override void OnNameChanged(EventArgs e)
		{
			base.OnNameChanged(e);
			CreateStatusChannel();
			CreateEvents();
			UpdateInformationCache();
			NameChanged.RaiseEvent(this, e);
		}

		protected override ResourceKey CreateResourceKey()
		{
			return new AlarmKey(Name);
		}

		/// <summary>
		/// Adds the information entry to the cache or removes it, following InUse.
		/// RegisterInformationCache checks InUse again itself.
		/// </summary>
		protected override void OnUsageChanged(EventArgs e)
		{
			if (InUse)
			{
				RegisterInformationCache();
			}
			else
			{
				UnRegisterInformationCache();
			}

			base.OnUsageChanged(e);
		}

		/// <summary>
		/// Setup is available only after base initialization. That is why the resource
		/// subscription, resolving the display channel and building the status channel all happen
		/// here; the last two do nothing before HasBeenInitialized.
		/// </summary>
		protected override void OnInitialized()
		{
			base.OnInitialized();
			Setup.ResourcesChanged += Setup_ResourcesChanged;
			HookupDisplayChannel();
			CreateStatusChannel();
		}

		/// <summary>
		/// Re-resolves the display channel when its key appears among the added or removed
		/// resources, for example a channel created after the alarm was set up.
		/// HookupDisplayChannel then holds whatever the setup now resolves for the key.
		/// </summary>
		private void Setup_ResourcesChanged(Object sender, ResourcesChangedEventArgs e)
		{
			// Could cause a crash if the resource in question is being renamed. First
			// the new one is added, and then the old one is removed. We're processing
			// the additions first, so this is fine.
			if (e.ContainsType<ChannelKey>() && DisplayChannel != null)
			{
				if (e.Added.Contains(DisplayChannel) || e.Removed.Contains(DisplayChannel))
				{
					HookupDisplayChannel();
				}
			}
		}

		#region Properties & Events

		protected override Type ResourceKeyType
		{
			get
			{
				return typeof(AlarmKey);
			}
		}

		public String Name
		{
			get
			{
				return base.Name;
			}
			set
			{
				base.Name = value;
			}
		}

		public event EventHandler NameChanged;

		/// <summary>
		/// Subscribed in HookupDisplayChannel and removed in CleanupDisplayChannel.
		/// </summary>
		private void m_displayChannel_QuantityChanged(Object sender, EventArgs e)
		{
			OnDisplayChannelQuantityChanged();
		}

		/// <summary>
		/// The unit descriptor validates against DisplayChannelQuantity, so a quantity change must
		/// revalidate the unit as well as announce the property.
		/// </summary>
		private void OnDisplayChannelQuantityChanged()
		{
			OnPropertyChanged(s_displayChannelQuantityChanged);
			DisplayChannelQuantityChanged.RaiseEvent(this);
			s_displayChannelUnit.Revalidate(this);
		}

		/// <summary>
		/// The on-system status requirement is keyed by the alarm name only while the alarm is
		/// required on the system and has a non-empty name. Otherwise its key is null.
		/// </summary>
		protected override void OnIsRequiredOnSystemChanged(EventArgs e)
		{
			base.OnIsRequiredOnSystemChanged(e);
			String alarmName = Name;
			s_statusChannelOnSystemRequirement.GetValue(this).Key = IsRequiredOnSystem && !String.IsNullOrEmpty(alarmName) ? new ChannelKey(alarmName) : null;
		}

		public String ShortText
		{
			get
			{
				return s_shortText.GetValue(this);
			}
			set
			{
				// Every editable setter refuses changes while the alarm is locked by its parent,
				// before storing anything.
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				s_shortText.SetValue(this, value);
			}
		}

		public event EventHandler ShortTextChanged;

		protected virtual void OnShortTextChanged(EventArgs eventArgs)
		{
			ShortTextChanged.RaiseEvent(this, eventArgs);
		}

		public String LongText
		{
			get
			{
				return s_longText.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				s_longText.SetValue(this, value);
			}
		}

		public event EventHandler LongTextChanged;

		protected virtual void OnLongTextChanged(EventArgs eventArgs)
		{
			LongTextChanged.RaiseEvent(this, eventArgs);
		}

		public Boolean IsEnabled
		{
			get
			{
				return base.IsEnabled;
			}
			set
			{
				SetIsEnabled(value);
			}
		}

		/// <summary>
		/// The base class reads the stored flag here. OnIsEnabledChanged writes base.IsEnabled back
		/// into the same store, so the two follow each other in both directions.
		/// </summary>
		protected override bool CanEnable
		{
			get
			{
				return s_isEnabled.GetValue(this);
			}
		}

		protected override void OnIsEnabledChanged(EventArgs e)
		{
			base.OnIsEnabledChanged(e);
			s_isEnabled.SetValue(this, base.IsEnabled);
		}

		public AlarmQualifier Condition
		{
			get
			{
				return s_condition.GetValue(this);
			}
		}

		/// <summary>
		/// Shared by the IsEnabled setter, Deserialize and the s_isEnabled descriptor callback.
		/// </summary>
		private void SetIsEnabled(Boolean isEnabled)
		{
			base.IsEnabled = isEnabled;
		}

		public TimeSpan GuardTime
		{
			get
			{
				return s_guardTime.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				s_guardTime.SetValue(this, value);
			}
		}

		public event EventHandler GuardTimeChanged;

		protected virtual void OnGuardTimeChanged(EventArgs eventArgs)
		{
			GuardTimeChanged.RaiseEvent(this, eventArgs);
		}

		public TimeSpan RetriggerGuardTime
		{
			get
			{
				return s_retriggerGuardTime.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				s_retriggerGuardTime.SetValue(this, value);
			}
		}

		public event EventHandler RetriggerGuardTimeChanged;

		protected virtual void OnRetriggerGuardTimeChanged(EventArgs eventArgs)
		{
			RetriggerGuardTimeChanged.RaiseEvent(this, eventArgs);
		}

		public ChannelKey DisplayChannel
		{
			get
			{
				return s_displayChannel.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				// Acts only when the key actually changes under the channel key comparer. The new
				// key and the recomputed unit form one undo step, and the recomputed unit
				// overwrites any unit chosen earlier.
				if (!ResourceKeyComparer<ChannelKey>.Default.Equals(s_displayChannel.GetValue(this), value))
				{
					using (UndoRedoToken undoToken = GetUndoToken(AlarmsResources.UndoSetDisplayChannel))
					{
						s_displayChannel.SetValue(this, value);
						UpdateDisplayChannelUnit();
					}
				}
			}
		}

		/// <summary>
		/// Example: a key that resolves to a channel with a quantity other than None takes the unit
		/// the channel database gives for that name and quantity. A null key, an unresolved key or
		/// Quantity.None gives Unit.None.
		/// </summary>
		private void UpdateDisplayChannelUnit()
		{
			ChannelKey key = DisplayChannel;
			var resource = key != null ? Setup.ResolveResource(key) as Channel : null;
			s_displayChannelUnit.SetValue(this, (resource != null) && resource.Quantity != Quantity.None
				? MetadataContext.Current.ChannelDatabase.GetInformation(new ChannelIdentifier(resource.Name, resource.Quantity)).Unit
				: DordaVio.Unit.None);
		}

		public event EventHandler DisplayChannelChanged;

		/// <summary>
		/// The requirement key is set first, then the new channel is hooked, so
		/// DisplayChannelQuantity already reflects it when the quantity notification and
		/// decimal-place update run.
		/// </summary>
		protected virtual void OnDisplayChannelChanged(EventArgs eventArgs)
		{
			s_displayChannelRequirement.GetValue(this).Key = DisplayChannel;
			HookupDisplayChannel();
			OnDisplayChannelQuantityChanged();
			UpdateThresholdDecimalPlaces();
			DisplayChannelChanged.RaiseEvent(this, eventArgs);
		}

		/// <summary>
		/// Always drops the previous subscription first, so at most one channel's QuantityChanged
		/// is hooked. Before initialization, or with no key, it leaves m_displayChannel null. The
		/// pending unit flag from version-1 data is consumed only once a channel actually resolves.
		/// </summary>
		private void HookupDisplayChannel()
		{
			CleanupDisplayChannel();
			if (HasBeenInitialized && DisplayChannel != null)
			{
				m_displayChannel = Setup.ResolveResource(DisplayChannel) as Channel;
				if (m_displayChannel != null)
				{
					m_displayChannel.QuantityChanged += m_displayChannel_QuantityChanged;
					if (m_pendingStatusChannelUnitUpdate)
					{
						m_pendingStatusChannelUnitUpdate = false;
						UpdateDisplayChannelUnit();
					}
				}
			}
		}

		private void CleanupDisplayChannel()
		{
			if (m_displayChannel != null)
			{
				m_displayChannel.QuantityChanged -= m_displayChannel_QuantityChanged;
				m_displayChannel = null;
			}
		}

		/// <summary>
		/// Comes from the hooked channel, not from the key. It is None until the channel resolves.
		/// </summary>
		public Quantity DisplayChannelQuantity
		{
			get
			{
				if (m_displayChannel == null)
				{
					return Quantity.None;
				}

				return m_displayChannel.Quantity;
			}
		}

		public event EventHandler DisplayChannelQuantityChanged;

		public DordaVio.Unit DisplayChannelUnit
		{
			get
			{
				return s_displayChannelUnit.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				s_displayChannelUnit.SetValue(this, value);
			}
		}

		public event EventHandler DisplayChannelUnitChanged;

		protected virtual void OnDisplayChannelUnitChanged(EventArgs eventArgs)
		{
			DisplayChannelUnitChanged.RaiseEvent(this, eventArgs);
		}

		public int DisplayChannelDps
		{
			get
			{
				return s_displayChannelDps.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				s_displayChannelDps.SetValue(this, value);
			}
		}

		public event EventHandler DisplayChannelDpsChanged;

		protected virtual void OnDisplayChannelDpsChanged(EventArgs eventArgs)
		{
			UpdateThresholdDecimalPlaces();
			DisplayChannelDpsChanged.RaiseEvent(this, eventArgs);
		}

		public AlarmQualifierCollection Qualifiers
		{
			get
			{
				return s_qualifiers.GetValue(this);
			}
		}

		public Boolean AllowAcknowledgement
		{
			get
			{
				return s_allowAcknowledgement.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				// Turning acknowledgement off also turns threshold adjustment off in the same undo
				// step. Turning acknowledgement back on does not restore it.
				if (value != AllowAcknowledgement)
				{
					using (UndoRedoToken undoToken = GetUndoToken(AlarmsResources.UndoSetAllowAcknowledgement))
					{
						s_allowAcknowledgement.SetValue(this, value);
						if (!AllowAcknowledgement && AdjustThreshold)
						{
							AdjustThreshold = false;
						}
					}
				}
			}
		}

		public event EventHandler AllowAcknowledgementChanged;

		protected virtual void OnAllowAcknowledgementChanged(EventArgs eventArgs)
		{
			AllowAcknowledgementChanged.RaiseEvent(this, eventArgs);
		}

		public Boolean AdjustThreshold
		{
			get
			{
				return s_adjustThreshold.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				// Enabling is refused for equal-to and not-equal-to conditions, and nothing is
				// stored then. Disabling is always allowed.
				if (value)
				{
					if ((Condition.Operand == QualifierOperand.Equal) || (Condition.Operand == QualifierOperand.NotEqual))
					{
						throw new ArgumentException("Threshold adjustment cannot be enabled when the comparison is equal-to or not-equal-to");
					}
				}

				s_adjustThreshold.SetValue(this, value);
			}
		}

		public event EventHandler AdjustThresholdChanged;

		protected virtual void OnAdjustThresholdChanged(EventArgs eventArgs)
		{
			AdjustThresholdChanged.RaiseEvent(this, eventArgs);
		}

		public VariableQuantityValue ThresholdAdjustment
		{
			get
			{
				return s_thresholdAdjustment.GetValue(this);
			}
		}

		public ThresholdAdjustmentMode ThresholdAdjustmentMode
		{
			get
			{
				return s_thresholdAdjustmentMode.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				if (value != this.ThresholdAdjustmentMode)
				{
					// Inside one undo step, the mode change is followed by UpdateThreshold, which
					// moves the adjustment's quantity to match the new mode.
					using (UndoRedoToken undoToken = GetUndoToken(AlarmsResources.UndoSetThresholdAdjustmentMode))
					{
						s_thresholdAdjustmentMode.SetValue(this, value);
						UpdateThreshold();
					}
				}
			}
		}

		public event EventHandler ThresholdAdjustmentChanged;

		protected virtual void OnThresholdAdjustmentChanged(EventArgs eventArgs)
		{
			ThresholdAdjustmentChanged.RaiseEvent(this, eventArgs);
		}

		public event EventHandler ThresholdAdjustmentModeChanged;

		protected virtual void OnThresholdAdjustmentModeChanged(EventArgs eventArgs)
		{
			ThresholdAdjustmentModeChanged.RaiseEvent(this, eventArgs);
		}

		/// <summary>
		/// OnValidate checks for negative contents, so each contents change asks the setup to
		/// revalidate. Nothing happens while the alarm has no setup.
		/// </summary>
		private void OnThresholdAdjustmentContentsChanged(Object sender, EventArgs args)
		{
			if (Setup != null)
			{
				Setup.Revalidate(this);
			}
		}

		public Boolean IsPersistTimeEnabled
		{
			get
			{
				return s_isPersistTimeEnabled.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				// Both persist-time setters throw when the configuration does not support persist
				// time, even if the value would not change.
				if (!IsPersistTimeSupported)
				{
					throw new NotSupportedException();
				}

				if (value != IsPersistTimeEnabled)
				{
					using (UndoRedoToken undoToken = GetUndoToken(AlarmsResources.UndoSetIsPersistTimeSupported))
					{
						s_isPersistTimeEnabled.SetValue(this, value);
						UpdateThreshold();
					}
				}

			}
		}

		public event EventHandler IsPersistTimeEnabledChanged;

		protected virtual void OnPersistTimeEnabledChanged(EventArgs eventArgs)
		{
			IsPersistTimeEnabledChanged.RaiseEvent(this, eventArgs);
		}

		public TimeSpan PersistTime
		{
			get
			{
				return s_persistTime.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				if (!IsPersistTimeSupported)
				{
					throw new NotSupportedException();
				}

				if (value != PersistTime)
				{
					using (UndoRedoToken undoToken = GetUndoToken(AlarmsResources.UndoSetPersistTime))
					{
						s_persistTime.SetValue(this, value);
						UpdateThreshold();
					}
				}
			}
		}

		public event EventHandler PersistTimeChanged;

		protected virtual void OnPersistTimeChanged(EventArgs eventArgs)
		{
			PersistTimeChanged.RaiseEvent(this, eventArgs);
		}

		#endregion

		#region Private Members
		/// <summary>
		/// Does nothing until both the alarm and its condition belong to a setup. Offset mode
		/// copies the condition's quantity onto the adjustment. Percentage mode acts only if the
		/// quantity is not already Percentage, then resets contents outside 0..100 to 10; for
		/// example, 150 becomes 10 while 50 stays 50. Any other enum value throws.
		/// </summary>
		private void UpdateThreshold()
		{
			if ((Setup != null) && (Condition.Setup != null))
			{
				switch (ThresholdAdjustmentMode)
				{
					case ThresholdAdjustmentMode.Offset:
						{
							ThresholdAdjustment.Quantity = Condition.Quantity;
							break;
						}
					case ThresholdAdjustmentMode.Percentage:
						{
							if (ThresholdAdjustment.Quantity != Quantity.Percentage)
							{
								ThresholdAdjustment.Quantity = Quantity.Percentage;
								if (ThresholdAdjustment.Contents < 0 || ThresholdAdjustment.Contents > 100)
								{
									ThresholdAdjustment.Contents = s_defaultAdjustmentPercentage;
								}
							}

							break;
						}
					default:
						{
							throw new UnexpectedEnumValueException("ThresholdAdjustmentMode", (int)ThresholdAdjustmentMode, typeof(ThresholdAdjustmentMode));
						}
				}
			}
		}

		/// <summary>
		/// Read from the alarms configuration on every access. Both persist-time setters check it.
		/// </summary>
		public static Boolean IsPersistTimeSupported => AlarmsConfiguration.IsPersistTimeSupported;

		/// <summary>
		/// Rebuilding the status channel picks up the current rate from the parent AlarmsNode
		/// settings.
		/// </summary>
		internal void UpdateRate()
		{
			CreateStatusChannel();
		}

		/// <summary>
		/// Builds three locked events, each named by formatting the alarm name with the event kind,
		/// and records their keys in m_info. Each call replaces the stored events, and those stores
		/// are kept out of undo.
		/// </summary>
		private void CreateEvents()
		{
			VariableNameEvent triggered = new VariableNameEvent(s_eventBand, AlarmsResources.TriggeredEventName) { Name = String.Format(CultureInfo.CurrentCulture, AlarmsResources.EventName, Name, AlarmsResources.TriggeredEventName) };
			triggered.Lock();
			s_triggeredEvent.SetValue(this, triggered);
			m_info.TriggeredEvent = new EventKey(triggered.Name);

			VariableNameEvent acknowledged = new VariableNameEvent(s_eventBand, AlarmsResources.AcknowledgedEventName) { Name = String.Format(CultureInfo.CurrentCulture, AlarmsResources.EventName, Name, AlarmsResources.AcknowledgedEventName) };
			acknowledged.Lock();
			s_acknowledgedEvent.SetValue(this, acknowledged);
			m_info.AcknowledgedEvent = new EventKey(acknowledged.Name);

			VariableNameEvent reset = new VariableNameEvent(s_eventBand, AlarmsResources.ResetEventName) { Name = String.Format(CultureInfo.CurrentCulture, AlarmsResources.EventName, Name, AlarmsResources.ResetEventName) };
			reset.Lock();
			s_resetEvent.SetValue(this, reset);
			m_info.ResetEvent = new EventKey(reset.Name);
		}

		/// <summary>
		/// Runs only after initialization. A non-empty name gives a status channel named after the
		/// alarm at the parent node's rate, and m_info and the status requirement are keyed by that
		/// same name. An empty name clears all three.
		/// </summary>
		private void CreateStatusChannel()
		{
			if (HasBeenInitialized)
			{
				String alarmName = Name;
				if (!String.IsNullOrEmpty(alarmName))
				{
					m_info.StatusChannel = new ChannelKey(alarmName);
					s_statusChannel.SetValue(this, CreateStatusChannel(alarmName, (Parent as AlarmsNode).Settings.Rate));
					s_statusChannelRequirement.GetValue(this).Key = new ChannelKey(alarmName);
				}
				else
				{
					m_info.StatusChannel = null;
					s_statusChannel.SetValue(this, null);
					s_statusChannelRequirement.GetValue(this).Key = null;
				}
			}
		}

		/// <summary>
		/// Marked obsolete with error set to true, so any call fails to compile. The body forwards
		/// with a rate of 10.
		/// </summary>
		[Obsolete("Superseded by CreateStatusChannel(string name, int rate)", true)]
		public static BitFieldChannel CreateStatusChannel(String name)
		{
			return CreateStatusChannel(name, 10);
		}


		/// <summary>
		/// Creates a new status channel for the given alarm name.
		/// </summary>
		/// <param name="name">The alarms name.</param>
		/// <param name="rate">Rate at which the alarm should report data.</param>
		/// <returns>A newly created status channel bitfield.</returns>
		public static BitFieldChannel CreateStatusChannel(String name, int rate)
		{
			// One bit field with mask 1: the value 0 shows the healthy entry and 1 the triggered
			// entry. The channel is locked before it is returned.
			BitField statusBitField = new BitField()
			{
				Name = name,
				AbbreviatedName = name,
				Bitmask = 1
			};

			statusBitField.Entries.Add(AlarmsResources.AlarmHealthyDisplayName, 0, BitFieldColors.Ok);
			statusBitField.Entries.Add(AlarmsResources.AlarmTriggeredDisplayName, 1, BitFieldColors.Error);

			var statusFlags = new List<BitField>
				{
				    statusBitField
				};

			BitFieldChannel result = new BitFieldChannel(name, rate, statusFlags);
			result.Lock();
			return result;
		}

		/// <summary>
		/// Removes the entry under the old key before computing the new one. An empty name leaves
		/// the key null, so nothing is registered.
		/// </summary>
		private void UpdateInformationCache()
		{
			UnRegisterInformationCache();
			m_registeredKey = String.IsNullOrEmpty(Name) ? null : new AlarmKey(Name);
			RegisterInformationCache();
		}

		private void RegisterInformationCache()
		{
			// Entries are added only while the alarm is in use and has a key, and removed only
			// once added.
			if (InUse && m_info != null && m_registeredKey != null)
			{
				CompilationCache.Add(m_registeredKey, m_info);
				m_isCacheRegistered = true;
			}
		}

		/// <summary>
		/// m_isCacheRegistered ensures Remove is called only after a matching Add, and at most once
		/// per Add.
		/// </summary>
		private void UnRegisterInformationCache()
		{
			if (m_isCacheRegistered && m_info != null && m_registeredKey != null)
			{
				CompilationCache.Remove(m_registeredKey, m_info);
				m_isCacheRegistered = false;
			}
		}

		/// <summary>
		/// Creates the cache and adds it to the setup on first use. Later accesses, from this alarm
		/// or any other in the same setup, get that one instance back.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private AlarmInformationCache CompilationCache
		{
			get
			{
				var result = Setup.GetCompilationCache<AlarmInformationCache, AlarmKey>();
				if (result == null)
				{
					result = new AlarmInformationCache();
					Setup.AddCompilationCache(result);
				}

				return result;
			}
		}

		/// <summary>
		/// Handles the condition's SourceChanged, SourceTypeChanged and unit-change events.
		/// </summary>
		private void OnConditionSourceChanged(Object sender, EventArgs e)
		{
			UpdateThreshold();
			UpdateThresholdDecimalPlaces();
		}

		/// <summary>
		/// Example: a condition bound to the same channel as DisplayChannel takes DisplayChannelDps
		/// (2 by default), while any other source gets 3. The cast to ChannelKey is evaluated only
		/// when the source type is Channel. Nothing changes before initialization or during undo or
		/// redo.
		/// </summary>
		private void UpdateThresholdDecimalPlaces()
		{
			if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo)
			{
				// If the condition is bound to a channel we may need to update the DPs.
				if ((Condition.SourceType == QualifierSourceType.Channel) && ResourceKeyComparer<ChannelKey>.Default.Equals((ChannelKey)Condition.Source, DisplayChannel))
				{
					Condition.Value.DecimalPlaces = DisplayChannelDps;
				}
				else
				{
					Condition.Value.DecimalPlaces = 3;
				}
			}
		}
		#endregion

		#region Private Fields

		/// <summary>
		/// Descriptors are static and shared by every alarm. Each pairs a getter expression with a
		/// data handler whose callback calls the matching On...Changed method.
		/// </summary>
		private static readonly SmartProperty<String, Alarm> s_shortText = SetupElement.CreateProperty<String, Alarm>(alarm => alarm.ShortText, new PersistedStringData<Alarm>((alarm, value) => alarm.OnShortTextChanged(EventArgs.Empty)));

		private static readonly SmartProperty<String, Alarm> s_longText = SetupElement.CreateProperty<String, Alarm>(alarm => alarm.LongText, new PersistedStringData<Alarm>((alarm, value) => alarm.OnLongTextChanged(EventArgs.Empty)));

		private static readonly SmartProperty<Boolean, Alarm> s_isEnabled = SetupElement.CreateProperty<Boolean, Alarm>(alarm => alarm.IsEnabled, new PersistedBooleanData<Alarm>((alarm, value) => alarm.SetIsEnabled(value)));

		/// <summary>
		/// Condition and threshold adjustment are whole setup elements stored by reference. They
		/// have no change callback, so the constructor's event subscriptions watch their inner
		/// changes instead.
		/// </summary>
		private static readonly SmartProperty<AlarmQualifier, Alarm> s_condition = SetupElement.CreateProperty<AlarmQualifier, Alarm>(alarm => alarm.Condition, new SetupElementData<Alarm, AlarmQualifier>());

		private static readonly SmartProperty<TimeSpan, Alarm> s_guardTime = SetupElement.CreateProperty<TimeSpan, Alarm>(alarm => alarm.GuardTime, new PersistedTimeSpanData<Alarm>((alarm, value) => alarm.OnGuardTimeChanged(EventArgs.Empty)));

		private static readonly SmartProperty<TimeSpan, Alarm> s_retriggerGuardTime = SetupElement.CreateProperty<TimeSpan, Alarm>(alarm => alarm.RetriggerGuardTime, new PersistedTimeSpanData<Alarm>((alarm, value) => alarm.OnRetriggerGuardTimeChanged(EventArgs.Empty)));

		private static readonly SmartProperty<ChannelKey, Alarm> s_displayChannel = SetupElement.CreateProperty<ChannelKey, Alarm>(alarm => alarm.DisplayChannel, new ResourceKeyData<Alarm, ChannelKey>((alarm, value) => alarm.OnDisplayChannelChanged(EventArgs.Empty)));

		/// <summary>
		/// The unit is validated against DisplayChannelQuantity, which is why a quantity change
		/// revalidates this property.
		/// </summary>
		private static readonly SmartProperty<DordaVio.Unit, Alarm> s_displayChannelUnit = SetupElement.CreateProperty<DordaVio.Unit, Alarm>(alarm => alarm.DisplayChannelUnit, new EnumData<Alarm, DordaVio.Unit>((alarm, value) => alarm.OnDisplayChannelUnitChanged(EventArgs.Empty), new UnitValidation<Alarm>(alarm => alarm.DisplayChannelQuantity)));

		private static readonly SmartProperty<int, Alarm> s_displayChannelDps = SetupElement.CreateProperty<int, Alarm>(alarm => alarm.DisplayChannelDps, new PersistedIntegerData<Alarm>((alarm, value) => alarm.OnDisplayChannelDpsChanged(EventArgs.Empty)));

		private static readonly SmartProperty<AlarmQualifierCollection, Alarm> s_qualifiers = SetupElement.CreateProperty<AlarmQualifierCollection, Alarm>(alarm => alarm.Qualifiers, new PersistedCollectionData<Alarm, AlarmQualifierCollection, AlarmQualifier>());

		private static readonly SmartProperty<Boolean, Alarm> s_allowAcknowledgement = SetupElement.CreateProperty<Boolean, Alarm>(alarm => alarm.AllowAcknowledgement, new PersistedBooleanData<Alarm>((alarm, value) => alarm.OnAllowAcknowledgementChanged(EventArgs.Empty)));

		private static readonly SmartProperty<Boolean, Alarm> s_adjustThreshold = SetupElement.CreateProperty<Boolean, Alarm>(alarm => alarm.AdjustThreshold, new PersistedBooleanData<Alarm>((alarm, value) => alarm.OnAdjustThresholdChanged(EventArgs.Empty)));

		private static readonly SmartProperty<VariableQuantityValue, Alarm> s_thresholdAdjustment = SetupElement.CreateProperty<VariableQuantityValue, Alarm>(alarm => alarm.ThresholdAdjustment, new SetupElementData<Alarm, VariableQuantityValue>());

		private static readonly SmartProperty<ThresholdAdjustmentMode, Alarm> s_thresholdAdjustmentMode = SetupElement.CreateProperty<ThresholdAdjustmentMode, Alarm>(alarm => alarm.ThresholdAdjustmentMode, new EnumData<Alarm, ThresholdAdjustmentMode>((alarm, value) => alarm.OnThresholdAdjustmentModeChanged(EventArgs.Empty)));

		private static readonly SmartProperty<Boolean, Alarm> s_isPersistTimeEnabled = SetupElement.CreateProperty<Boolean, Alarm>(alarm => alarm.IsPersistTimeEnabled, new PersistedBooleanData<Alarm>((alarm, value) => alarm.OnPersistTimeEnabledChanged(EventArgs.Empty)));

		private static readonly SmartProperty<TimeSpan, Alarm> s_persistTime = SetupElement.CreateProperty<TimeSpan, Alarm>(alarm => alarm.PersistTime, new PersistedTimeSpanData<Alarm>((alarm, value) => alarm.OnPersistTimeChanged(EventArgs.Empty)));

		/// <summary>
		/// Hidden descriptors take no getter expression and are not written by Serialize. The
		/// status channel and the three events are kept out of undo because they are rebuilt from
		/// the name.
		/// </summary>
		private static readonly SmartProperty<ChannelRequirement, Alarm> s_displayChannelRequirement = SetupElement.CreateHiddenProperty<ChannelRequirement, Alarm>(new SmartPropertyData<Alarm, ChannelRequirement>());

		private static readonly SmartProperty<BitFieldChannel, Alarm> s_statusChannel = SetupElement.CreateHiddenProperty<BitFieldChannel, Alarm>(new SmartPropertyData<Alarm, BitFieldChannel>() { ParticipateInUndo = false });

		private static readonly SmartProperty<ChannelRequirement, Alarm> s_statusChannelRequirement = SetupElement.CreateHiddenProperty<ChannelRequirement, Alarm>(new SmartPropertyData<Alarm, ChannelRequirement>());

		private static readonly SmartProperty<ChannelRequirement, Alarm> s_statusChannelOnSystemRequirement = SetupElement.CreateHiddenProperty<ChannelRequirement, Alarm>(new SmartPropertyData<Alarm, ChannelRequirement>());

		private static readonly SmartProperty<Event, Alarm> s_triggeredEvent = SetupElement.CreateHiddenProperty<Event, Alarm>(new SmartPropertyData<Alarm, Event>() { ParticipateInUndo = false });

		private static readonly SmartProperty<Event, Alarm> s_acknowledgedEvent = SetupElement.CreateHiddenProperty<Event, Alarm>(new SmartPropertyData<Alarm, Event>() { ParticipateInUndo = false });

		private static readonly SmartProperty<Event, Alarm> s_resetEvent = SetupElement.CreateHiddenProperty<Event, Alarm>(new SmartPropertyData<Alarm, Event>() { ParticipateInUndo = false });

		private static readonly SmartProperty<CoreFunctionalityRequirement, Alarm> s_alarmFunctionalityRequirement = SetupElement.CreateHiddenProperty<CoreFunctionalityRequirement, Alarm>(new SmartPropertyData<Alarm, CoreFunctionalityRequirement>());

		/// <summary>
		/// One cached argument object reused for every DisplayChannelQuantity notification.
		/// </summary>
		private static readonly PropertyChangedEventArgs s_displayChannelQuantityChanged = new PropertyChangedEventArgs("DisplayChannelQuantity");

		/// <summary>
		/// Set only when version-1 data is read, and cleared by HookupDisplayChannel after it
		/// recomputes the unit.
		/// </summary>
		private Boolean m_pendingStatusChannelUnitUpdate;
		/// <summary>
		/// Key the info entry was last registered under; null while the name is empty.
		/// </summary>
		private AlarmKey m_registeredKey;
		private Boolean m_isCacheRegistered;
		/// <summary>
		/// Non-null only while its QuantityChanged is subscribed to this alarm.
		/// </summary>
		private Channel m_displayChannel;

		#endregion
	}
}
