using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using DordaVio.Toolset.Setups.Events;

namespace DordaVio.Toolset.Setups.RateTables
{
    /// <summary>
    /// A rate table configuration starting with the occurrence of a
    /// specified event, which may be the start of a session or might be
    /// triggered from the host, and  stopping with the occurrence of 
    /// another specified event, which may  occur at the end of the session
    /// or might be triggered by the host.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The start and stop events cannot occur more often than once every 150 ms.
    /// </para>
    /// <para>
    /// At the start of a burst the logging module calls the registered
    /// rate-table's initialization function; at the end of a burst it
    /// calls the registered rate-table's uninitialization function.
    /// </para>
    /// <para>
    /// If the host stops logging by stopping the session or heartbeat
    /// return, a rate-table that defines a stop event will nonetheless
    /// terminate logging and reset the logger.  In addition, if the host
    /// stops logging this way while data is buffered in the logger,
    /// the resident command request to cause that data to be transmitted
    /// to the host might not execute.
    /// </para>
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    
    public sealed class BurstEventsConfiguration : RateTableConfiguration
    {
        /// <summary>
        /// This class's own format version; UsesStopEvent is written after all of the base data.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Occurs after the value of the <see cref="UsesStopEvent"/> property
        /// has changed.
        /// </summary>
        public event EventHandler UsesStopEventChanged;

        /// <summary>
        /// Gets or sets a value indicating whether this instance of the
        /// configuration uses a stop event for burst logging. 
        /// </summary>
        public bool UsesStopEvent
        {
            // The value stored here also determines MustHaveStopEvent, through the change callback
            // and after loading.
            get { return s_usesStopEvent.GetValue(this); }
            set
            {
                // make sure the configuration is not part of a composite
                // setup element
                if (LockedByParent)
                    throw new NotEditableException();

                // The change callback raises UsesStopEventChanged and then copies the new value
                // into MustHaveStopEvent.
                s_usesStopEvent.SetValue(this, value);
            }
        }

        /// <summary>
        /// Raises the <see cref="UsesStopEventChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// A <see cref="System.EventArgs"/> that contains the event data.
        /// </param>
        private void OnUsesStopEventChanged(EventArgs e)
        {
            // Subscribers are notified before MustHaveStopEvent is updated, so during this event
            // MustHaveStopEvent may still hold the previous value.
            if (UsesStopEventChanged != null)
                UsesStopEventChanged(this, e);

            // Keeps the base requirement in step: when a stop event is used, Stop becomes
            // mandatory and the zero-duration check is skipped.
            MustHaveStopEvent = UsesStopEvent;
        }

        /// <summary>
        /// Initializes a new burst event configuration.
        /// </summary>
        internal BurstEventsConfiguration()
            : base(false, false, true)
        {
        }

        /// <summary>
        /// Stores the persisted data of this element to the specified
        /// stream.
        /// </summary>
        /// <remarks>
        /// By calling <see cref="DordaVio.Toolset.Setups.SetupElement.Serialize"/> in
        /// deriving classes, this method must persist the data of its own
        /// inherited classes.
        /// </remarks>
        /// <param name="writer">
        /// A binary writer for storing the values of the configuration object's
        /// inherited classes and itself.
        /// </param>
        [SuppressMessage(
             "Microsoft.Design", "CA1062:Validate arguments of public methods",
             MessageId = "0"
        )]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            {
                base.Serialize(writer);
                // Written after the base data, so the base data must be read back fully before
                // this flag.
                s_usesStopEvent.Write(this, writer);
            }
        }

        /// <summary>
        /// Restores the persisted data of this element from the specified
        /// stream and reader.
        /// </summary>
        /// <remarks>
        /// By calling <see
        /// cref="DordaVio.Toolset.Setups.SetupElement.Deserialize"/> in
        /// deriving classes, this method must restore the persisted data
        /// of the inherited classes before it restores its own persisted
        /// data.
        /// </remarks>
        /// <param name="reader">
        /// A binary reader for accessing the data that are being read from
        /// the element's stream.
        /// </param>
        [SuppressMessage(
             "Microsoft.Design", "CA1062:Validate arguments of public methods",
             MessageId = "0"
        )]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();

            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);
            // Read last, matching the order in Serialize.
            s_usesStopEvent.Read(this, reader);
            // Set explicitly after reading so MustHaveStopEvent matches UsesStopEvent even if
            // reading the flag raised no change callback.
            MustHaveStopEvent = UsesStopEvent;
        }

        /// <summary>
        /// Gets the type name used in the XML URI.
        /// </summary>
        protected override string GetUriTypeName()
        {
            // Used in the XML URI; changing it changes the identifiers that refer to this
            // configuration.
            return "Burst Events";
        }

        /// <summary>
        /// The persisted property backing <see cref="UsesStopEvent"/>.
        /// </summary>
        private static readonly
        SmartProperty<bool, BurstEventsConfiguration> s_usesStopEvent =
            CreateProperty<bool, BurstEventsConfiguration>(
                config => config.UsesStopEvent,
                new PersistedBooleanData<BurstEventsConfiguration>(
                    (config, value) => config.OnUsesStopEventChanged(EventArgs.Empty)));
    }
}
