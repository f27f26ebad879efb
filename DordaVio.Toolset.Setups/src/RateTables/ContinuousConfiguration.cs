using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using DordaVio.Toolset.Setups.Events;

namespace DordaVio.Toolset.Setups.RateTables
{
    /// <summary>
    /// A rate-table configuration that specifies two events: one to start and the
    /// other to stop logging. 
    /// </summary>
    /// <remarks>
    /// <para>
    /// The start and stop events cannot occur more often than once
    /// every 150 ms.
    /// </para>
    /// <para>
    /// When the configured start event occurs, the previous calibration
    /// is replaced by the rate-table calibration, the rate-table's
    /// initialization function is called, and the logger begins
    /// continuously buffering data.  When the configured stop event
    /// occurs, the rate-table's uninitialization function is called
    /// and the logger resets.
    /// </para>
    /// <para>
    /// If the host stops a session while data logging is in progress,
    /// the logging module terminates logging and invokes the
    /// unregistration service.
    /// </para>
    /// <note>
    /// <para>
    /// Terminating logging causes the stop event to become invalid.
    /// In particular:
    /// </para>
    /// <para>
    /// (i) If the event by which the host stopped the session defines a
    /// function, that function is not executed at the time the event
    /// occurs.
    /// </para>
    /// <para>
    /// (ii) If the logger has buffered data at the moment the session
    /// stops, the data might not be transmitted to the host.
    /// </para>
    /// </note>
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    
    public sealed class ContinuousConfiguration : RateTableConfiguration
    {
        /// <summary>
        /// This class's own format version; it wraps the base class's versioned data.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new continuous logging configuration.
        /// </summary>
        internal ContinuousConfiguration()
            : base(true, true, false)
        {
            // Both keys are assigned in the constructor because Stop is required here; without
            // them a new instance would fail validation.
            Start = new EventKey(RateTablesResources.StartContinuousLoggingEventName);
            Stop = new EventKey(RateTablesResources.StopContinuousLoggingEventName);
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
            // Read before the base data, mirroring the order used in Serialize.
            int version = reader.ReadInt32();

            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            {
                base.Deserialize(reader);
            }
        }

        /// <summary>
        /// Stores the persisted data of this element to the specified
        /// stream.
        /// </summary>
        /// <param name="writer">
        /// A binary writer for storing the values of the configuration
        /// object's inherited classes and itself.
        /// </param>
        [SuppressMessage(
             "Microsoft.Design", "CA1062:Validate arguments of public methods",
             MessageId = "0"
        )]
        protected override void Serialize(BinaryWriter writer)
        {
            // Written before the base data, mirroring the order in which Deserialize reads it.
            writer.Write(s_currentVersion);
            {
                base.Serialize(writer);
            }
        }

        /// <summary>
        /// Gets the type name used in the XML URI.
        /// </summary>
        protected override string GetUriTypeName()
        {
            // This name differs from the class name; it is used in the XML URI, so changing it
            // changes the identifiers that refer to this configuration.
            return "Conditional";
        }
    }
}
