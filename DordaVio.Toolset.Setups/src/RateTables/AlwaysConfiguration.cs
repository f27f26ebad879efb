using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using DordaVio.Toolset.Setups.Events;

namespace DordaVio.Toolset.Setups.RateTables
{
    /// <summary>
    /// A rate-table configuration starting with the occurrence of a specified 
    /// or implicit event, and which does not provide a method to stop
    /// logging.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Once the configured Start event occurs, which may well be at time
    /// 0.0, it continues until the logging module is taken down by the
    /// initialization or deinitialization service.
    /// </para>
    /// <para>
    /// The initialization function specified by the rate table associated
    /// with an Always configuration is called at time 0.0.  The initialize
    /// function is not called again.
    /// </para>
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    
    
    
    public sealed class AlwaysConfiguration : RateTableConfiguration
    {
        /// <summary>
        /// This class's own format version, separate from the base class's version; both are
        /// written to the stream.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new always configuration.
        /// </summary>
        internal AlwaysConfiguration()
        :base(true, false, false)
        {
            // Uses a fixed start event name; Stop stays null, which is allowed because this
            // configuration is created with mustHaveStopEvent false.
            Start = new EventKey(RateTablesResources.StartAlwaysTableEventName);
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
        protected override void Deserialize(BinaryReader reader)
        {
            // The null check runs before anything is read, so the stream is not touched when the
            // argument is null.
            if (reader == null)
                throw new ArgumentNullException("reader");

            // This class's own version comes first in the stream, ahead of the base class's
            // version and data.
            int version = reader.ReadInt32();

            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            // This class stores no fields of its own; everything after its version belongs to the
            // base class.
            base.Deserialize(reader);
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
        /// A binary writer for storing the values of the configuration
        /// object's inherited classes and itself.
        /// </param>
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            // Written before the base data, mirroring the order in which Deserialize reads it.
            writer.Write(s_currentVersion);

            base.Serialize(writer);
        }

        /// <summary>
        /// Gets the type name used in the XML URI.
        /// </summary>
        protected override string GetUriTypeName()
        {
            // This type name appears in the XML URI, so changing it changes the identifiers that
            // refer to this configuration.
            return "Always";
        }
    }
}
