namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using DordaVio.Toolset.Setups.Channels;
    using DordaVio.Toolset.Setups.Events;

    /// <summary>
    /// The <see cref="InformationCacheDictionary{TKey,TInformation}.AdditionalInformation"/> for an <see cref="Alarm"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class AlarmInformation
    {
        #region Construction and Finalization

        /// <summary>
        /// Initializes a new <see cref="AlarmInformation"/> instance.
        /// </summary>
        internal AlarmInformation()
        {
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the <see cref="Setups.Channels.ChannelKey"/> at which an altered state is represented.
        /// </summary>
        public ChannelKey StatusChannel
        {
            // The setters are internal, so only code in this assembly fills in the channel and
            // event keys. Other code can only read them.
            get;
            internal set;
        }

        /// <summary>
        /// Gets the <see cref="EventKey"/> that indicates the time at which a raised alarm begins.
        /// </summary>
        public EventKey TriggeredEvent
        {
            // Together with AcknowledgedEvent and ResetEvent, this marks the three points in time
            // of one raised alarm.
            get;
            internal set;
        }

        /// <summary>
        /// Gets the <see cref="EventKey"/> that indicates the time at which a raised alarm is acknowledged.
        /// </summary>
        public EventKey AcknowledgedEvent
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the <see cref="EventKey"/> that indicates the time at which a raised alarm is reset.
        /// </summary>
        public EventKey ResetEvent
        {
            get;
            internal set;
        }

        #endregion
    }
}
