/*
 * Wraps an LedCondition for data binding and shows which of four source kinds (alarm, bit field
 * channel, channel, system status) it uses, together with the matching typed condition info,
 * resource key type and resource filter. The constructor fills the source-type list, calls
 * HookupConditionInfo to bring the view state in line with the condition's current ConditionType,
 * and only then subscribes to the condition's events; Dispose removes those subscriptions. Setting
 * SelectedSourceType recomputes four boolean flags and, when the condition's info object is not of
 * the matching class, switches Condition.ConditionType and re-raises change notifications. After
 * that, the condition's events drive updates: ConditionChanging unhooks the system-status
 * subscription, ConditionChanged hooks up the new info, and ConditionTypeChanged resyncs the flags
 * without writing back to the condition.
 */
using System;
using System.Collections.Generic;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Leds;
using DordaVio.Toolset.Setups.Leds.Conditions;
using DordaVio.Toolset.Setups.SystemStatuses;

namespace DordaVio.Toolset.Setups.ViewModels.Leds
{
    /// <summary>Provides access to information about an LED condition</summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LedConditionViewModel : ViewModelBase
    {
        /// <summary>Initializes a new instance of the <see cref="LedConditionViewModel" /> class.</summary>
        /// <param name="condition">The <see cref="LedCondition" /> that is the <see cref="ViewModelBase.SetupElement">SetupElement</see> being viewed.</param>
        internal LedConditionViewModel(LedCondition condition)
            : base(condition)
        {
            // These are the only four strings UpdateSelectedSourceType recognises. Any other
            // value, or null, leaves all four SelectedSourceTypeIs flags false, and the
            // SelectedSourceType setter then leaves the condition unchanged.
            AvailableSourceTypes = new[]
                { 
                    LedsResources.ConditionSourceType_Alarm,
                    LedsResources.ConditionSourceType_BitFieldChannel, 
                    LedsResources.ConditionSourceType_Channel, 
                    LedsResources.ConditionSourceType_SystemStatus
                };

            // Runs before the event handlers below are attached, so anything the condition raises
            // while HookupConditionInfo assigns SelectedSourceType does not reach this view model.
            // It throws if ConditionType is outside the four handled values.
            HookupConditionInfo();

            // Dispose(true) detaches these same four handlers, so the two lists must be kept in
            // step.
            Condition.IsEnabledChanged += Pattern_IsEnabledChanged;
            Condition.ConditionChanging += Pattern_ConditionChanging;
            Condition.ConditionChanged += Pattern_ConditionChanged;
            Condition.ConditionTypeChanged += Pattern_ConditionTypeChanged;
        }

        ///<summary>Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.</summary>
        ///<param name="disposing">true to dispose of managed resources; otherwise, if being finalized, false.</param>
        protected override void Dispose(bool disposing)
        {
            // When called from the finalizer (disposing false), only the base class runs and the
            // handlers stay attached.
            if (disposing)
            {
                // Unhook non-standard conditions first.
                UnhookConditionInfo();

                // Condition is SetupElement cast with as, so it is null when the element is gone
                // or is not an LedCondition; the guard skips the unsubscribes in that case.
                if (Condition != null)
                {
                    Condition.IsEnabledChanged -= Pattern_IsEnabledChanged;
                    Condition.ConditionChanging -= Pattern_ConditionChanging;
                    Condition.ConditionChanged -= Pattern_ConditionChanged;
                    Condition.ConditionTypeChanged -= Pattern_ConditionTypeChanged;
                }
            }

            // The base class is disposed last, so SetupElement is still readable while the
            // handlers above are removed.
            base.Dispose(disposing);
        }

        /// <summary>Gets a value indicating whether the <see cref="Condition">condition</see> is enabled.</summary>
        public bool IsEnabled { get { return Condition.IsEnabled; } }

        /// <summary>Gets the condition that is the <see cref="ViewModelBase.SetupElement">SetupElement</see> being viewed.</summary>
        public LedCondition Condition { get { return SetupElement as LedCondition; } }

        /// <summary>Provides access to information about a system status condition.</summary>
        public LedSystemStatusConditionInfo SystemStatusInfo
        {
            get { return m_systemStatusConditionInfo; }
            private set
            {
                // Reference comparison: assigning the same info object again raises no
                // notification.
                if (m_systemStatusConditionInfo != value)
                {
                    m_systemStatusConditionInfo = value;
                    OnPropertyChanged(() => SystemStatusInfo);
                }
            }
        }

        /// <summary>Provides access to information about a channel condition.</summary>
        public LedChannelConditionInfo ChannelInfo
        {
            get { return m_channelConditionInfo; }
            private set
            {
                if (m_channelConditionInfo != value)
                {
                    // The ComparisonChanged subscription moves from the old info object to the new
                    // one, so only the current ChannelInfo drives refreshes. The comparison flags
                    // are refreshed after the swap because they read ChannelInfo.
                    if (m_channelConditionInfo != null) m_channelConditionInfo.ComparisonChanged -= m_channelConditionInfo_ComparisonChanged;
                    m_channelConditionInfo = value;
                    OnPropertyChanged(() => ChannelInfo);
                    RefreshSelectedChannelComparisonBindings();
                    if (m_channelConditionInfo != null) m_channelConditionInfo.ComparisonChanged += m_channelConditionInfo_ComparisonChanged;
                }
            }
        }
        /// <summary>
        /// Keeps the three SelectedChannelComparison properties current when the comparison
        /// operator changes inside the same ChannelInfo instance.
        /// </summary>
        private void m_channelConditionInfo_ComparisonChanged(object sender, EventArgs e)
        {
            RefreshSelectedChannelComparisonBindings();
        }

        /// <summary>Provides access to information about a bit field channel condition.</summary>
        public LedBitFieldConditionInfo BitFieldInfo
        {
            get { return m_bitFieldConditionInfo; }
            private set
            {
                // Unlike SystemStatusInfo, this value and AlarmInfo and ChannelInfo are never
                // cleared by UnhookConditionInfo. They keep their last object until
                // HookupConditionInfo assigns them again.
                if (m_bitFieldConditionInfo != value)
                {
                    m_bitFieldConditionInfo = value;
                    OnPropertyChanged(() => BitFieldInfo);
                }
            }
        }

        /// <summary>Provides access to information about an alarm.</summary>
        public LedAlarmConditionInfo AlarmInfo
        {
            get { return m_alarmConditionInfo; }
            private set
            {
                if (m_alarmConditionInfo != value)
                {
                    m_alarmConditionInfo = value;
                    OnPropertyChanged(() => AlarmInfo);
                }
            }
        }

        /// <summary>Gets a filter for resources that are compatible with the selected source type.</summary>
        public ResourceFilter ResourceFilter
        {
            get { return m_resourceFilter; }
            private set
            {
                // The filters are static instances compared by reference, so reassigning the same
                // filter raises nothing.
                if (m_resourceFilter != value)
                {
                    m_resourceFilter = value;
                    OnPropertyChanged(() => ResourceFilter);
                }
            }
        }

        /// <summary>Gets the <see cref="Type"/> of resource key that can be used to reference source resources of compatible type.</summary>
        public Type ResourceType
        {
            get { return m_resourceType; }
            private set
            {
                // Channel and bit field both map to ChannelKey, so switching between those two
                // raises no ResourceType change; only ResourceFilter differs.
                if (m_resourceType != value)
                {
                    m_resourceType = value;
                    OnPropertyChanged(() => ResourceType);
                }
            }
        }

        /// <summary>Supports binding to the LED condition source types</summary>
        public IEnumerable<String> AvailableSourceTypes
        {
            // Assigned once in the constructor and never changed afterwards.
            get;
            private set;
        }

        /// <summary>Gets or sets a value indicating which source type is selected.</summary>
        public String SelectedSourceType
        {
            get { return m_selectedSourceType; }
            set
            {
                // Strings compare by value, so reselecting the current type returns early without
                // touching the condition.
                if (m_selectedSourceType != value)
                {
                    // The flags are updated first because the branches below test them.
                    UpdateSelectedSourceType(value);

                    if (SelectedSourceTypeIsSystemState)
                    {
                        // GetType is compared for exact equality, so a derived info class counts
                        // as a mismatch. When the info already matches, only the flags change and
                        // RefreshBindings is skipped. For example, selecting Channel while
                        // Condition.Condition is an LedChannelConditionInfo changes the flags
                        // only.
                        if (Condition.Condition == null || Condition.Condition.GetType() != typeof(LedSystemStatusConditionInfo))
                        {
                            // If the condition raises ConditionTypeChanged here,
                            // Pattern_ConditionTypeChanged calls UpdateSelectedSourceType with the
                            // same value and RefreshBindings a second time.
                            Condition.ConditionType = ConditionType.SystemStatus;
                            RefreshBindings();
                        }
                    }
                    else
                    if (SelectedSourceTypeIsChannel)
                    {
                        if (Condition.Condition == null || Condition.Condition.GetType() != typeof(LedChannelConditionInfo))
                        {
                            Condition.ConditionType = ConditionType.Channel;
                            RefreshBindings();
                        }
                    }
                    else
                    if (SelectedSourceTypeIsBitField)
                    {
                        if (Condition.Condition == null || Condition.Condition.GetType() != typeof(LedBitFieldConditionInfo))
                        {
                            Condition.ConditionType = ConditionType.BitField;
                            RefreshBindings();
                        }
                    }
                    else
                    if (SelectedSourceTypeIsAlarm)
                    {
                        if (Condition.Condition == null || Condition.Condition.GetType() != typeof(LedAlarmConditionInfo))
                        {
                            Condition.ConditionType = ConditionType.Alarm;
                            RefreshBindings();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the backing field directly without raising a SelectedSourceType change; callers
        /// rely on RefreshBindings for that. For a recognised value exactly one flag becomes true,
        /// because the four strings are compared one by one.
        /// </summary>
        private void UpdateSelectedSourceType(String value)
        {
            m_selectedSourceType = value;

            SelectedSourceTypeIsChannel = (m_selectedSourceType == LedsResources.ConditionSourceType_Channel);
            SelectedSourceTypeIsBitField = (m_selectedSourceType == LedsResources.ConditionSourceType_BitFieldChannel);
            SelectedSourceTypeIsSystemState = (m_selectedSourceType == LedsResources.ConditionSourceType_SystemStatus);
            SelectedSourceTypeIsAlarm = (m_selectedSourceType == LedsResources.ConditionSourceType_Alarm);
        }

        /// <summary>
        /// Raises change notifications for the info properties even when their backing fields did
        /// not change, so bound views re-read them after the condition switches type.
        /// </summary>
        private void RefreshBindings()
        {
            OnPropertyChanged(() => AlarmInfo);
            OnPropertyChanged(() => BitFieldInfo);
            OnPropertyChanged(() => ChannelInfo);
            OnPropertyChanged(() => Condition);
            OnPropertyChanged(() => SelectedSourceType);
            OnPropertyChanged(() => SystemStatusInfo);
            RefreshSelectedChannelComparisonBindings();
        }

        /// <summary>Gets the collection of system state values.</summary>
        public IEnumerable<String> SystemStates
        {
            get
            {
                // Because the getter is an iterator block, this refresh runs when enumeration
                // starts, not when the property is read. It may raise a SystemStates change from
                // within enumeration. When no states have been resolved, the sequence is empty.
                RefreshSystemStates();
                if (m_systemStates != null)
                    foreach (SystemState state in m_systemStates)
                        yield return state.Name;
            }
        }

        private void RefreshSystemStates()
        {
            // For other condition types, m_systemStates keeps whatever was resolved before.
            if (Condition.ConditionType == ConditionType.SystemStatus)
            {
                // This assumes the info is an LedSystemStatusConditionInfo whenever ConditionType
                // is SystemStatus; the next line dereferences it without a null check.
                LedSystemStatusConditionInfo loConditionInfo = Condition.Condition as LedSystemStatusConditionInfo;
                if (loConditionInfo.Source != null)
                {
                    // If the source does not resolve to a SystemStatus, the cached states stay as
                    // they were.
                    var loStatus = Condition.Setup.ResolveResource(loConditionInfo.Source) as SystemStatus;
                    // Comparing the collection by reference means the notification fires only when
                    // a different collection instance is resolved, not on every enumeration.
                    if (loStatus != null && loStatus.States != m_systemStates)
                    {
                        m_systemStates = loStatus.States;
                        OnPropertyChanged(() => SystemStates);
                    }
                }
            }
        }

        /// <summary>Gets a value indicating whether the <see cref="SelectedSourceType"/> is <see cref="ConditionType.Channel"/>.</summary>
        public bool SelectedSourceTypeIsChannel
        {
            get { return m_selectedSourceTypeIsChannel; }
            private set
            {
                if (m_selectedSourceTypeIsChannel != value)
                {
                    m_selectedSourceTypeIsChannel = value;
                    OnPropertyChanged(() => SelectedSourceTypeIsChannel);
                }
            }
        }

        /// <summary>Gets a value indicating whether the comparison operator for the <see cref="ChannelInfo"/> is equal to <see cref="ChpComparisonOperand.IsTrue"/>.</summary>
        public bool SelectedChannelComparisonIsTrue { get { return (SelectedSourceTypeIsChannel && ChannelInfo != null && ChannelInfo.Comparison == ChpComparisonOperand.IsTrue); } }

        /// <summary>Gets a value indicating whether the comparison operator for the <see cref="ChannelInfo"/> is equal to <see cref="ChpComparisonOperand.IsFalse"/>.</summary>
        public bool SelectedChannelComparisonIsFalse { get { return (SelectedSourceTypeIsChannel && ChannelInfo != null && ChannelInfo.Comparison == ChpComparisonOperand.IsFalse); } }

        /// <summary>Gets a value indicating whether the comparison operator for the <see cref="ChannelInfo"/> requires a value.</summary>
        public bool SelectedChannelComparisonRequiresValue { get { return (SelectedSourceTypeIsChannel && !SelectedChannelComparisonIsTrue && !SelectedChannelComparisonIsFalse); } }

        /// <summary>
        /// The three comparison properties have no backing fields, so they must be notified
        /// explicitly whenever ChannelInfo, its Comparison or the source type changes. For example,
        /// with a Channel source and ChannelInfo null, RequiresValue is true and the other two are
        /// false.
        /// </summary>
        private void RefreshSelectedChannelComparisonBindings()
        {
            OnPropertyChanged(() => SelectedChannelComparisonIsTrue);
            OnPropertyChanged(() => SelectedChannelComparisonIsFalse);
            OnPropertyChanged(() => SelectedChannelComparisonRequiresValue);
        }

        /// <summary>Gets a value indicating whether the <see cref="SelectedSourceType"/> is <see cref="ConditionType.BitField"/>.</summary>
        public bool SelectedSourceTypeIsBitField
        {
            get { return m_selectedSourceTypeIsBitField; }
            private set
            {
                if (m_selectedSourceTypeIsBitField != value)
                {
                    m_selectedSourceTypeIsBitField = value;
                    OnPropertyChanged(() => SelectedSourceTypeIsBitField);
                }
            }
        }

        /// <summary>Gets a value indicating whether the <see cref="SelectedSourceType"/> is <see cref="ConditionType.SystemStatus"/>.</summary>
        public bool SelectedSourceTypeIsSystemState
        {
            get { return m_selectedSourceTypeIsSystemState; }
            private set
            {
                if (m_selectedSourceTypeIsSystemState != value)
                {
                    m_selectedSourceTypeIsSystemState = value;
                    OnPropertyChanged(() => SelectedSourceTypeIsSystemState);
                }
            }
        }

        /// <summary>Gets a value indicating whether the <see cref="SelectedSourceType"/> is <see cref="ConditionType.Alarm"/>.</summary>
        public bool SelectedSourceTypeIsAlarm
        {
            get { return m_selectedSourceTypeIsAlarm; }
            private set
            {
                if (m_selectedSourceTypeIsAlarm != value)
                {
                    m_selectedSourceTypeIsAlarm = value;
                    OnPropertyChanged(() => SelectedSourceTypeIsAlarm);
                }
            }
        }

        /// <summary>Establishes a connection between non-standard condition information and notifications of changes.</summary>
        private void HookupConditionInfo()
        {
            // Clears any earlier system-status subscription first, so repeated hookups never
            // attach the SourceChanged handler twice.
            UnhookConditionInfo();

            switch (Condition.ConditionType)
            {
                case ConditionType.BitField:
                    // This goes through the public setter, which leaves the condition untouched
                    // when its info object already has the matching class.
                    SelectedSourceType = LedsResources.ConditionSourceType_BitFieldChannel;
                    BitFieldInfo = Condition.Condition as LedBitFieldConditionInfo;
                    ResourceType = s_bitFieldChannelType;
                    ResourceFilter = s_bitFieldChannelFilter;
                    break;
                case ConditionType.Channel:
                    SelectedSourceType = LedsResources.ConditionSourceType_Channel;
                    ChannelInfo = Condition.Condition as LedChannelConditionInfo;
                    ResourceType = s_channelType;
                    ResourceFilter = s_channelFilter;
                    break;
                case ConditionType.SystemStatus:
                    SelectedSourceType = LedsResources.ConditionSourceType_SystemStatus;
                    SystemStatusInfo = Condition.Condition as LedSystemStatusConditionInfo;
                    // Requires the info to be an LedSystemStatusConditionInfo; UnhookConditionInfo
                    // removes this handler.
                    SystemStatusInfo.SourceChanged += systemStatusInfo_SourceChanged;
                    // Loads the state list for the source that is already set, before any
                    // SourceChanged event arrives.
                    RefreshSystemStates();
                    ResourceType = s_systemStatusType;
                    ResourceFilter = s_systemStatusFilter;
                    break;
                case ConditionType.Alarm:
                    SelectedSourceType = LedsResources.ConditionSourceType_Alarm;
                    AlarmInfo = Condition.Condition as LedAlarmConditionInfo;
                    ResourceType = s_alarmType;
                    ResourceFilter = s_alarmFilter;
                    break;
                // Any ConditionType outside these four cases ends hookup with an exception; this
                // also applies during construction.
                default: throw new UnexpectedEnumValueException("Pattern.InfoType", (int)Condition.ConditionType, typeof(ConditionType));
            }
        }

        /// <summary>Breaks any existing connection between non-standard condition information and notifications of changes.</summary>
        private void UnhookConditionInfo()
        {
            // Only the system-status info carries a subscription managed here; ChannelInfo's
            // ComparisonChanged handler is moved by its own setter.
            if (SystemStatusInfo != null)
            {
                SystemStatusInfo.SourceChanged -= systemStatusInfo_SourceChanged;
                SystemStatusInfo = null;
            }
        }

        private void Pattern_IsEnabledChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(() => IsEnabled);
        }

        /// <summary>
        /// Paired with Pattern_ConditionChanged: the old info is detached before the condition
        /// replaces it, then the new one is attached.
        /// </summary>
        private void Pattern_ConditionChanging(object sender, EventArgs e)
        {
            UnhookConditionInfo();
        }

        private void Pattern_ConditionChanged(object sender, EventArgs e)
        {
            HookupConditionInfo();
        }

        /// <summary>
        /// Calls UpdateSelectedSourceType rather than the SelectedSourceType setter, so nothing is
        /// written back to the condition. An unhandled type leaves the flags as they were. The info
        /// properties themselves are reassigned only through ConditionChanged.
        /// </summary>
        private void Pattern_ConditionTypeChanged(object sender, EventArgs e)
        {
            switch (Condition.ConditionType)
            {
                case ConditionType.Alarm: UpdateSelectedSourceType(LedsResources.ConditionSourceType_Alarm); break;
                case ConditionType.BitField: UpdateSelectedSourceType(LedsResources.ConditionSourceType_BitFieldChannel); break;
                case ConditionType.Channel: UpdateSelectedSourceType(LedsResources.ConditionSourceType_Channel); break;
                case ConditionType.SystemStatus: UpdateSelectedSourceType(LedsResources.ConditionSourceType_SystemStatus); break;
            }

            // Raises SelectedSourceType and the info properties, because UpdateSelectedSourceType
            // notified only the flags.
            RefreshBindings();
        }

        /// <summary>
        /// A new source may resolve to a different SystemStatus, so its states are resolved again.
        /// </summary>
        private void systemStatusInfo_SourceChanged(object sender, EventArgs e)
        {
            RefreshSystemStates();
        }

        /// <summary>
        /// Together with the filter below, this places every channel in exactly one list: plain
        /// channels here, BitFieldChannel instances there.
        /// </summary>
        private static readonly ResourceFilter<Channel> s_channelFilter = new ResourceFilter<Channel>(channel =>
        {
            // Filter out bit field channels.
            return !(channel is BitFieldChannel);
        });

        private static readonly ResourceFilter<Channel> s_bitFieldChannelFilter = new ResourceFilter<Channel>(channel =>
        {
            // Filter only bit field channels.
            return (channel is BitFieldChannel);
        });

        /// <summary>
        /// Every system status qualifies; the filter only fixes the resource type.
        /// </summary>
        private static readonly ResourceFilter<SystemStatus> s_systemStatusFilter = new ResourceFilter<SystemStatus>(status =>
        {
            return true;
        });

        /// <summary>
        /// Every alarm qualifies, as with system statuses.
        /// </summary>
        private static readonly ResourceFilter<Setups.Alarms.Alarm> s_alarmFilter = new ResourceFilter<Setups.Alarms.Alarm>(alarm =>
        {
            return true;
        });

        /// <summary>
        /// Both channel kinds use ChannelKey; only the two filters above tell them apart.
        /// </summary>
        private static readonly Type s_channelType = typeof(ChannelKey);
        private static readonly Type s_bitFieldChannelType = typeof(ChannelKey);
        private static readonly Type s_systemStatusType = typeof(SystemStatusKey);
        private static readonly Type s_alarmType = typeof(Setups.Alarms.AlarmKey);

        /// <summary>
        /// Holds one of the four AvailableSourceTypes strings once hookup has run.
        /// </summary>
        private String m_selectedSourceType;
        private bool m_selectedSourceTypeIsChannel;
        private bool m_selectedSourceTypeIsBitField;
        private bool m_selectedSourceTypeIsSystemState;
        private bool m_selectedSourceTypeIsAlarm;
        /// <summary>
        /// Holds the last resolved collection, compared by reference in RefreshSystemStates to
        /// limit notifications.
        /// </summary>
        private SystemStateCollection m_systemStates;
        private ResourceFilter m_resourceFilter;
        private Type m_resourceType;
        private LedSystemStatusConditionInfo m_systemStatusConditionInfo;
        private LedChannelConditionInfo m_channelConditionInfo;
        private LedBitFieldConditionInfo m_bitFieldConditionInfo;
        private LedAlarmConditionInfo m_alarmConditionInfo;
    }
}
