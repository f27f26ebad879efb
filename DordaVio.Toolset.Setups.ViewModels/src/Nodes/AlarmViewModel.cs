/*
 * Wraps an Alarm model for a view, exposing its enabled flag, display text for its condition's
 * source and value, and flags that decide which threshold-adjustment and display-unit controls can
 * be edited. The constructor subscribes to change events on the alarm and its condition. Each
 * handler re-raises PropertyChanged for the computed properties that read the changed data, and
 * Dispose removes the same subscriptions. Qualifiers are mirrored into an observable collection of
 * qualifier view models, which is rebuilt whenever the model's qualifier collection changes. The
 * add and remove commands edit only the model collection and rely on that rebuild to update the
 * mirror.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using DordaVio.Toolset.Setups.Alarms;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Properties;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    [DefaultView(typeof(AlarmView))]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class AlarmViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared args for notifications raised from several handlers; the per-instance args below
        /// are built from property expressions in the constructor.
        /// </summary>
        static readonly PropertyChangedEventArgs s_canEditDisplayChannelUnitChanged = new PropertyChangedEventArgs("CanEditDisplayChannelUnit");
        private readonly PropertyChangedEventArgs m_isEnabledChangedArgs;
        private readonly PropertyChangedEventArgs m_alarmValueTextChangedArgs;
        private readonly PropertyChangedEventArgs m_alarmSourceNameChangedArgs;

        static readonly PropertyChangedEventArgs s_canEnableThresholdAdjustmentChanged = new PropertyChangedEventArgs("CanEnableThresholdAdjustment");
        static readonly PropertyChangedEventArgs s_canConfigureThresholdAdjustmentChanged = new PropertyChangedEventArgs("CanConfigureThresholdAdjustment");

        public AlarmViewModel(Alarm alarm)
            : base(alarm)
        {
            if (alarm == null)
                throw new ArgumentNullException("alarm");

            // The commands are created before Alarm is assigned, which works because their
            // handlers read Alarm only when executed.
            AddQualifierCommand    = new ParameterlessCommand(OnAddQualifier);
            RemoveQualifierCommand = new ParameterCommand<AlarmQualifierViewModel>(OnRemoveQualifier);

            // Alarm has to be assigned before UpdateThresholds, which enumerates Alarm.Qualifiers.
            Alarm = alarm;
            Condition = new AlarmQualifierViewModel(alarm.Condition);
            UpdateThresholds();
            // Excludes any channel whose name equals the alarm's name; Alarm.Name is read on every
            // evaluation, so a later rename changes what is filtered.
            DisplayChannelFilter = new ResourceFilter<Channel>(c => c.Name != Alarm.Name);

            m_isEnabledChangedArgs = CreatePropertyChangedEventArgs(() => IsEnabled);
            m_alarmValueTextChangedArgs = CreatePropertyChangedEventArgs(() => AlarmValueText);
            m_alarmSourceNameChangedArgs = CreatePropertyChangedEventArgs(() => AlarmSourceName);

            // Both the stored string and the numeric value contents feed AlarmValueText, so a
            // change to either raises its notification.
            alarm.Condition.StringValueChanged += OnAlarmValueChanged;
            alarm.Condition.Value.ContentsChanged += OnAlarmValueChanged;
            alarm.Condition.SourceChanged += Condition_SourceChanged;
            alarm.Condition.SourceTypeChanged += Condition_SourceTypeChanged;
            // OperandChanged also has a second handler, Condition_OperandChanged, subscribed
            // below; each raises its own set of notifications.
            alarm.Condition.OperandChanged += ConditionOnOperandChanged;
            Alarm.IsEnabledChanged += Alarm_IsEnabledChanged;
            Alarm.DisplayChannelQuantityChanged += Alarm_DisplayChannelQuantityChanged;
            Alarm.AdjustThresholdChanged += Alarm_AdjustThresholdChanged;
            Alarm.Condition.OperandChanged += Condition_OperandChanged;
            // A change in the model's qualifiers rebuilds the whole Qualifiers mirror instead of
            // applying the single add or remove.
            Alarm.Qualifiers.CollectionChanged += Qualifiers_CollectionChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each removal matches one subscription in the constructor; a missed one would
                // leave the model's events holding a reference to this view model.
                Alarm.Condition.StringValueChanged -= OnAlarmValueChanged;
                Alarm.Condition.Value.ContentsChanged -= OnAlarmValueChanged;
                Alarm.Condition.SourceChanged -= Condition_SourceChanged;
                Alarm.Condition.SourceTypeChanged -= Condition_SourceTypeChanged;
                Alarm.Condition.OperandChanged -= ConditionOnOperandChanged;
                Alarm.IsEnabledChanged -= Alarm_IsEnabledChanged;
                Alarm.DisplayChannelQuantityChanged -= Alarm_DisplayChannelQuantityChanged;
                Alarm.AdjustThresholdChanged -= Alarm_AdjustThresholdChanged;
                Alarm.Condition.OperandChanged -= Condition_OperandChanged;
                Alarm.Qualifiers.CollectionChanged -= Qualifiers_CollectionChanged;
            }

            base.Dispose(disposing);
        }

        public Alarm Alarm
        {
            get;
            private set;
        }

        private void OnAlarmValueChanged(object sender, EventArgs args)
        {
            OnPropertyChanged(m_alarmValueTextChangedArgs);
        }

        /// <summary>
        /// Raises the source name and both adjustment flags so bound views re-read them.
        /// </summary>
        private void Condition_SourceChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(m_alarmSourceNameChangedArgs);
            OnPropertyChanged(s_canConfigureThresholdAdjustmentChanged);
            OnPropertyChanged(s_canEnableThresholdAdjustmentChanged);
        }

        /// <summary>
        /// The source type switches AlarmValueText between numeric and string formatting and
        /// decides CanEnableThresholdAdjustment, which in turn gates
        /// CanConfigureThresholdAdjustment.
        /// </summary>
        private void Condition_SourceTypeChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(m_alarmValueTextChangedArgs);
            OnPropertyChanged(s_canConfigureThresholdAdjustmentChanged);
            OnPropertyChanged(s_canEnableThresholdAdjustmentChanged);
        }

        private void ConditionOnOperandChanged(object sender, EventArgs eventArgs)
        {
            OnPropertyChanged(s_canConfigureThresholdAdjustmentChanged);
            OnPropertyChanged(s_canEnableThresholdAdjustmentChanged);
        }

        /// <summary>
        /// CanEditDisplayChannelUnit depends only on the display channel quantity, so it is the
        /// only property raised here.
        /// </summary>
        private void Alarm_DisplayChannelQuantityChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_canEditDisplayChannelUnitChanged);
        }

        /// <summary>
        /// CanConfigureThresholdAdjustment reads AdjustThreshold directly, so it must be re-read
        /// when that flag changes.
        /// </summary>
        private void Alarm_AdjustThresholdChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_canConfigureThresholdAdjustmentChanged);
            OnPropertyChanged(s_canEnableThresholdAdjustmentChanged);
        }

        public bool IsEnabled
        {
            get
            {
                return Alarm.IsEnabled;
            }
            set
            {
                // Only the setter checks editability; the view's IsEnabled notification comes from
                // Alarm_IsEnabledChanged, not from this setter.
                if (!Alarm.IsEditable)
                    throw new NotEditableException();

                Alarm.IsEnabled = value;
            }
        }

        private void Alarm_IsEnabledChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(m_isEnabledChangedArgs);
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public string AlarmSourceName
        {
            get
            {
                var alarmCondition = Alarm.Condition;
                // A missing source yields an empty name instead of a null reference.
                var source         = alarmCondition.Source == null ? string.Empty : alarmCondition.Source.Name;

                switch (alarmCondition.SourceType)
                {
                    case QualifierSourceType.Channel:
                    case QualifierSourceType.SystemStatus:
                        return source;
                    case QualifierSourceType.BitFieldChannel:
                        // Example: source "Ch1" with three bit fields shows "Ch1: " followed by
                        // the BitField text; with one bit field or none, only "Ch1" is shown.
                        int bitFieldCount = alarmCondition.BitFields.Count();
                        
                        return bitFieldCount > 1 
                            ? string.Format
                            (
                                CultureInfo.CurrentCulture,
                                "{0}: {1}",
                                source,
                                alarmCondition.BitField
                            )
                            : source;
                    // Any SourceType other than the three handled values throws from the getter,
                    // which the CA1065 suppression above permits.
                    default:
                        throw new UnexpectedEnumValueException("SourceType", (int)alarmCondition.SourceType, typeof(QualifierSourceType));
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public string AlarmValueText
        {
            get
            {
                var alarmCondition = Alarm.Condition;

                switch (alarmCondition.SourceType)
                {
                    case QualifierSourceType.Channel:
                        // Channel sources show the numeric value in the current culture; the
                        // other source types show the stored string value.
                        return alarmCondition.Value.Contents.ToString(CultureInfo.CurrentCulture);
                    case QualifierSourceType.SystemStatus:
                    case QualifierSourceType.BitFieldChannel:
                        return alarmCondition.StringValue;
                    // Same rule as AlarmSourceName: an unhandled source type throws from the
                    // getter.
                    default:
                        throw new UnexpectedEnumValueException("SourceType", (int)alarmCondition.SourceType, typeof(QualifierSourceType));
                }
            }
        }

        public AlarmQualifierViewModel Condition
        {
            get;
            private set;
        }

        /// <summary>
        /// The same collection instance is refilled by UpdateThresholds, so bindings to it stay
        /// valid, but its items are new view models after every rebuild.
        /// </summary>
        public ObservableCollection<AlarmQualifierViewModel> Qualifiers
        {
            get;
            private set;
        }

        public Setup Setup
        {
            get
            {
                return Alarm.Setup;
            }
        }

        public bool CanEnableThresholdAdjustment
        {
            get
            {
                // Adjustment is only offered for thresholds on a channel's value.
                return Alarm.Condition.SourceType == QualifierSourceType.Channel;
            }
        }

        /// <summary>
        /// True only when the source type is Channel and AdjustThreshold is set; for example, a
        /// SystemStatus source gives false even with AdjustThreshold true.
        /// </summary>
        public bool CanConfigureThresholdAdjustment
        {
            get
            {
                return CanEnableThresholdAdjustment && Alarm.AdjustThreshold;
            }
        }

        public bool CanEditDisplayChannelUnit
        {
            get
            {
                // A Dimensionless quantity has no unit to choose, so unit editing is off for it.
                return Alarm.DisplayChannelQuantity != Quantity.Dimensionless;
            }
        }

        /// <summary>
        /// Raises only the enable flag; the other operand handler raises both flags.
        /// </summary>
        private void Condition_OperandChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_canEnableThresholdAdjustmentChanged);
        }

        private void Qualifiers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateThresholds();
        }

        /// <summary>
        /// On the constructor's call this creates the collection; on later calls it clears and
        /// refills the same instance, so observers see a Clear followed by one Add per model
        /// qualifier.
        /// </summary>
        private void UpdateThresholds()
        {
            if (Qualifiers == null)
                Qualifiers = new ObservableCollection<AlarmQualifierViewModel>();
            else
                Qualifiers.Clear();

            foreach (var qualifier in Alarm.Qualifiers)
                Qualifiers.Add(new AlarmQualifierViewModel(qualifier));
        }

        #region DisplayChannelFilter property ...

        public ResourceFilter<Channel> DisplayChannelFilter
        {
            get;
            private set;
        }

        #endregion

        #region AddQualifierCommand property ...

        public ParameterlessCommand AddQualifierCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Only the model changes here; the Qualifiers mirror is refreshed through
        /// Qualifiers_CollectionChanged.
        /// </summary>
        private void OnAddQualifier()
        {
            Alarm.Qualifiers.Add();
        }

        #endregion

        #region RemoveQualifierCommand property ...

        public ParameterCommand<AlarmQualifierViewModel> RemoveQualifierCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Removes the model qualifier that the given view model wraps; the mirror follows through
        /// the collection-changed handler.
        /// </summary>
        private void OnRemoveQualifier(AlarmQualifierViewModel qualifier)
        {
            Alarm.Qualifiers.Remove(qualifier.Qualifier);
        }

        #endregion
    }
}
