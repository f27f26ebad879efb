/*
 * Turns one analog voltage input into a single debounced push-button output. The constructor
 * builds the input requirements, a raw-ADU threshold value and a one-button group whose bit field
 * compares the input voltage channel against that threshold. Handlers on the threshold and on the
 * button keep the group, OutputName and the Mode events in step. Changes to the input or name push
 * the new voltage channel, requirement keys and group name into the group. Serialize and
 * Deserialize handle a version number, the base data, the output name, the threshold and the
 * button group in the same order, and reading is followed by re-deriving the requirements, the
 * threshold and the button handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Buttons;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors
{
	/// <summary>
	/// Defines an analog push button sensor.
	/// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public class AnalogPushButtonSensor : Sensor
	{
		// current persistence version of this class
		private const int s_currentVersion = 1;

		// property definitions

		private static readonly SmartProperty<string, AnalogPushButtonSensor> s_outputName
			= CreateProperty<string, AnalogPushButtonSensor>(
					(sensor => sensor.OutputName),
					new PersistedStringData<AnalogPushButtonSensor>(
						(sensor,outputName) => sensor.OnOutputNameChanged(EventArgs.Empty)));

		/// <summary>
		/// The threshold is kept in whatever quantity and unit the user chose; UpdateThreshold
		/// converts it to raw ADU before handing it to the button group.
		/// </summary>
		private static readonly SmartProperty<Value, AnalogPushButtonSensor> s_threshold
			= CreateProperty<Value, AnalogPushButtonSensor>(
					(sensor => sensor.Threshold),
					new SetupElementData<AnalogPushButtonSensor,Value>());

		/// <summary>
		/// Both hidden requirement objects get their Key set to the current input by
		/// UpdateInputRequirements.
		/// </summary>
		private static readonly SmartProperty<AnalogInputRequirement, AnalogPushButtonSensor> s_inputRequirements
			= CreateHiddenProperty<AnalogInputRequirement, AnalogPushButtonSensor>(
					new SmartPropertyData<AnalogPushButtonSensor, AnalogInputRequirement>());

		private static readonly SmartProperty<AnalogVoltageInputRequirement, AnalogPushButtonSensor> s_analogInputRequirements
			= CreateHiddenProperty<AnalogVoltageInputRequirement, AnalogPushButtonSensor>(
					new SmartPropertyData<AnalogPushButtonSensor, AnalogVoltageInputRequirement>());

		/// <summary>
		/// Hidden but persisted; holds the single button that OutputName and Mode read and write.
		/// </summary>
		private static readonly SmartProperty<AnalogSensorPushButtonGroup, AnalogPushButtonSensor> s_outputButtonGroup
			= CreateHiddenProperty<AnalogSensorPushButtonGroup, AnalogPushButtonSensor>(
					new SetupElementData<AnalogPushButtonSensor, AnalogSensorPushButtonGroup>());

		// group typed to nicely cast to and from the low level push button group
		private sealed class AnalogSensorPushButtonGroup : PushButtonGroup
		{
			/// <summary>
			/// The channel is cached so that a value set before the bit field is configured is
			/// applied when ConfigureBitFieldForButton runs.
			/// </summary>
			private ChannelKey m_channel;

			/// <summary>
			/// Held in raw ADU, because UpdateThreshold converts before calling SetThreshold.
			/// </summary>
			private double m_threshold;

			/// <summary>
			/// Stays null until ConfigureBitFieldForButton runs; the setters below update it only
			/// once it exists.
			/// </summary>
			private ThresholdEvaluator m_evaluator;

			public AnalogSensorPushButtonGroup(IEnumerable<PushButton> buttons)
				: base(buttons, DataType.U16, true, PushButtonDebounceOption.NeedsDebouncing)
			{}

			protected override void ConfigureBitFieldForButton(MathBitFieldEntry entry, PushButton button)
			{
				if (entry == null)
				{
					throw new ArgumentNullException("entry");
				}

				// The evaluation type is set before Evaluator is read, and only the lower
				// threshold is used with GreaterThan. With a threshold of 2000 ADU, a reading of
				// 2001 satisfies the comparison and 2000 does not.
				entry.EvaluationType = MathBitFieldEntryEvaluationType.Threshold;
				m_evaluator = entry.Evaluator as ThresholdEvaluator;
				m_evaluator.Channel				= m_channel;
				m_evaluator.ThresholdsInUse		= ThresholdUsage.Lower;
				m_evaluator.LowerThresholdComparison = ThresholdComparisonType.GreaterThan;
				m_evaluator.LowerThreshold.Contents	 = m_threshold;
			}

			/// <summary>
			/// This updates the live evaluator if there is one and also remembers the channel for a
			/// later configuration.
			/// </summary>
			public void SetInputChannel(ChannelKey channel)
			{
				if (m_evaluator != null)
				{
					m_evaluator.Channel = channel;
				}

				m_channel = channel;
			}

			public void SetThreshold(double threshold)
			{
				if (m_evaluator != null)
				{
					m_evaluator.LowerThreshold.Contents = threshold;
				}

				m_threshold = threshold;
			}
		}

		/// <summary>
		/// Tracks the button whose events are subscribed, so that UpdateButtonHandlers can unhook
		/// it before hooking the current one.
		/// </summary>
		private PushButton m_button;

		internal AnalogPushButtonSensor()
		{
			s_analogInputRequirements.SetValue(this, new AnalogVoltageInputRequirement());
			// The minimum sample rate comes from the push button configuration. The requirement is
			// not exclusive and is required on the system.
			s_inputRequirements.SetValue(this, new AnalogInputRequirement(FixedRequirements.None) { MinimumRate = PushButtonConfiguration.MinimumPreferredRate, IsExclusive = false, IsRequiredOnSystem = true});

			// The threshold starts as an F32 in the raw ADU quantity.
			s_threshold.SetValue(this, new Value(DataType.F32, Quantity.ADURaw));

			var buttons = new List<PushButton>();
			var button  = new PushButton(PushButtonInversion.Full);
			buttons.Add(button);

			// The group is built with exactly one button; OutputName, Mode and
			// UpdateButtonHandlers call Single() and throw if the count differs.
			var backing = new AnalogSensorPushButtonGroup(buttons);
			s_outputButtonGroup.SetValue(this, backing);

			Threshold.ContentsChanged += Threshold_ContentsChanged;
			Threshold.UnitChanged	  += Threshold_UnitChanged;

			// Subscribes to the button so that its name and inversion changes reach this sensor.
			UpdateButtonHandlers();
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			// A stored version newer than this class, such as 2 against 1, throws IOException;
			// equal or older versions are read.
			int persistenceVersion = reader.ReadInt32();
			if (persistenceVersion > s_currentVersion)
			{
				throw new IOException(PersistenceVersionTooNew);
			}

			// The base data follows the version number, matching the order Serialize writes in.
			base.Deserialize(reader);

			s_outputName.Read(this, reader);
			s_threshold.Read(this, reader);

			s_outputButtonGroup.Read(this, reader);

			// After reading, the requirement keys and the evaluator threshold are derived again
			// from the loaded state.
			UpdateInputRequirements();
			UpdateThreshold();

			// The group was just read, so the button handlers are moved from the previous button
			// to the one now in the group.
			UpdateButtonHandlers();
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			// The write order must stay identical to the read order in Deserialize.
			writer.Write(s_currentVersion);
			base.Serialize(writer);

			s_outputName.Write(this, writer);
			s_threshold.Write(this, writer);

			s_outputButtonGroup.Write(this, writer);
		}

		/// <summary>
		/// The type identifier for an <see cref="AnalogPushButtonSensor"/>.
		/// </summary>
		public static new Guid Category
		{
			get
			{
				// The category comes from the AnalogVoltageInput type, so this sensor reports that
				// type's category.
				return IOElement.CategoryFromType(typeof(AnalogVoltageInput));
			}
		}

		/// <summary>
		/// Gets the type's category.
		/// </summary>
		/// <returns>The category</returns>
		public override Guid GetCategory()
		{
			return Category;
		}

		#region Sensor overrides

		protected override string GetUriTypeName()
		{
			return "Analog Push Button Sensor";
		}

		protected override void OnPreviewInputChanged(InputKey key)
		{
			base.OnPreviewInputChanged(key);
			// On every input change the requirement keys, the evaluator channel and the group name
			// are all refreshed.
			UpdateInputRequirements();
			UpdateInputChannel();
			UpdateGroupName();
		}

		protected override void OnPreviewNameChanged(String name)
		{
			base.OnPreviewNameChanged(name);
			UpdateGroupName();
		}

		private void UpdateGroupName()
		{
			var input = Input;
			// The group name is formatted from the sensor name and the input name, using an empty
			// string when there is no input.
			s_outputButtonGroup.GetValue(this).Name = String.Format(System.Globalization.CultureInfo.CurrentCulture,
					SensorResources.OutputButtonGroupName, Name, input != null ? input.Name : String.Empty);
		}

		private void UpdateInputRequirements()
		{
			var input = Input;

			s_inputRequirements.GetValue(this).Key = input;
			s_analogInputRequirements.GetValue(this).Key = input;
		}

		/// <summary>
		/// Gets the keys of the channels that this element will output.
		/// </summary>
		/// <returns>A collection of <see cref="ChannelKey"/>s identifying the output of this element.</returns>
		public override IEnumerable<ChannelKey> GetOutputChannelKeys()
		{
			return Enumerable.Empty<ChannelKey>();
		}

		#endregion

		/// <summary>
		/// The name to use for the digital output channel.
		/// </summary>
		public String OutputName
		{
			get
			{
				return s_outputButtonGroup.GetValue(this).Buttons.Single().Name;
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}
                // Renaming the button fires its NameChanged, and m_button_NameChanged then copies
                // the name into s_outputName.
                s_outputButtonGroup.GetValue(this).Buttons.Single().Name = value;
			}
		}

		public event EventHandler OutputNameChanged;

		private void OnOutputNameChanged(EventArgs e)
		{
			if (OutputNameChanged != null)
			{
				OutputNameChanged(this, e);
			}
		}

		/// <summary>
		/// Which signal level the push button activates on.
		/// </summary>
		public PushButtonSwitchingMode Mode
		{
			get
			{
				// An inverted button maps to ToGround and a non-inverted one to ToBattery.
				return s_outputButtonGroup.GetValue(this).Buttons.Single().IsInverted ? PushButtonSwitchingMode.ToGround : PushButtonSwitchingMode.ToBattery;
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				// Changing IsInverted fires the button's IsInvertedChanged, which raises
				// ModeChanged through m_button_IsInvertedChanged.
				var button = s_outputButtonGroup.GetValue(this).Buttons.Single();
				switch (value)
				{
					case PushButtonSwitchingMode.ToBattery:
						button.IsInverted = false;
						break;
					case PushButtonSwitchingMode.ToGround:
						button.IsInverted = true;
						break;
					default:
						throw new UnexpectedEnumValueException("value", (Int32)value, typeof(PushButtonSwitchingMode));
				}
			}
		}
		public event EventHandler ModeChanged;

		private void OnModeChanged(EventArgs e)
		{
			if (ModeChanged != null)
			{
				ModeChanged(this, e);
			}
		}

		/// <summary>
		/// The input threshold to classify a signal as active.
		/// </summary>
		public Value Threshold
		{
			get { return s_threshold.GetValue(this); }
		}

		protected override void OnInitialized()
		{
			base.OnInitialized();
			UpdateInputChannel();
		}

		private void UpdateInputChannel()
		{
			// Skipped before initialization, since OnInitialized calls it afterwards, and skipped
			// while an undo or redo is in progress.
			if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo)
			{
				// With no input the key stays null, which clears the channel on the group and its
				// evaluator.
				ChannelKey key = null;
				if (Input != null)
				{
					key = AnalogVoltageInput.VoltageKey(Input);
				}
				s_outputButtonGroup.GetValue(this).SetInputChannel(key);
			}
		}

		private void Threshold_UnitChanged(object sender, EventArgs e)
		{
			UpdateThreshold();
		}

		private void Threshold_ContentsChanged(object sender, EventArgs e)
		{
			UpdateThreshold();
		}

		private void UpdateThreshold()
		{
			var threshold = Threshold;
			// Converts from the value's own quantity and unit to raw ADU, so the evaluator always
			// compares in ADU.
			var contents  = UnitsDatabase.Instance.Convert(threshold.Contents, threshold.Quantity, threshold.Unit, Unit.ADURaw);
			s_outputButtonGroup.GetValue(this).SetThreshold(contents);
		}

		private void UpdateButtonHandlers()
		{
			if (m_button != null)
			{
				m_button.IsInvertedChanged -= m_button_IsInvertedChanged;
				m_button.NameChanged	   -= m_button_NameChanged;
			}

			m_button = s_outputButtonGroup.GetValue(this).Buttons.Single();

			if (m_button != null)
			{
				m_button.IsInvertedChanged += m_button_IsInvertedChanged;
				m_button.NameChanged	   += m_button_NameChanged;
			}
		}

		private void m_button_IsInvertedChanged(object sender, EventArgs e)
		{
			OnModeChanged(EventArgs.Empty);
		}

		private void m_button_NameChanged(object sender, EventArgs e)
		{
			// The button name is mirrored into the persisted property, whose change handler raises
			// OutputNameChanged. Revalidation waits until the sensor has been initialized.
			s_outputName.SetValue(this, m_button.Name);
			if (HasBeenInitialized)
			{
				Setup.Revalidate(this);
			}
		}

		/// <summary>
		/// Rate changes are ignored; the minimum rate is fixed when the requirement is built in the
		/// constructor.
		/// </summary>
		protected override void OnInputRatesChanged(int minimum, int maximum)
		{ }

		protected override void OnValidate()
		{
			// Earlier output-name errors are cleared first, so that only a currently empty name
			// adds the warning again.
			ClearErrorsForProperty(s_outputName);

			base.OnValidate();

			if (string.IsNullOrEmpty(s_outputName.GetValue(this)))
			{
				AddErrorForProperty(s_outputName, new ValidationResult(this, SensorResources.PushButtonSensorMustHaveAnOutputName, ValidationSeverity.Warning));
			}
		}
	}
}
