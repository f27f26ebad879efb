using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using DordaVio.Toolset.Setups.Events;

namespace DordaVio.Toolset.Setups.RateTables
{
    /// <summary>
    /// A rate table configuration starting with the occurrence of a
    /// specified or implicit  event, and stopping with the occurrence
    /// of another specified event.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each of the start and stop events cannot occur more often than once
    /// every 150 ms.
    /// </para>
    /// <para>
    /// At the start of a burst the logging module calls the registered
    /// rate-table's initialization function; at the end of a burst it
    /// calls the registered rate-table's uninitialization function.
    /// </para>
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    
    
    
    public class BurstConditionsConfiguration : RateTableConfiguration
    {
        /// <summary>
        /// This class's own format version; it wraps the base class's versioned data.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new burst configuration.
        /// </summary>
        protected internal BurstConditionsConfiguration()
            : base(false, true, true)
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
            // Writes only the version and the base data; this class has no fields of its own.
            writer.Write(s_currentVersion);
            {
                base.Serialize(writer);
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
        /// Gets the type name used in the XML URI.
        /// </summary>
        protected override string GetUriTypeName()
        {
            // Used in the XML URI; changing it changes the identifiers that refer to this
            // configuration.
            return "Burst Conditions";
        }
    }
}
