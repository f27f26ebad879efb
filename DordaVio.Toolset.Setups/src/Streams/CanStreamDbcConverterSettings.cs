using System;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Provides settings for converting DBC files into CAN streams.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class CanStreamDbcConverterSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CanStreamDbcConverterSettings"/> class.
        /// </summary>
        /// <param name="direction">The direction of the CAN streams to produce from the DBC file.</param>
        /// <param name="useFullSignalNames">True if signal names should include the message name as a namespace.</param>
        public CanStreamDbcConverterSettings(IOStreamDirection direction, bool useFullSignalNames)
        {
            // Both settings are fixed at construction; there are no public setters, so one
            // instance gives the same result for every conversion it is used in.
            this.Direction = direction;
            this.UseFullSignalNames = useFullSignalNames;
        }

        /// <summary>
        /// Gets the direction of the CAN streams to produce from the DBC file.
        /// </summary>
        public IOStreamDirection Direction { get; private set; }

        /// <summary>
        /// Gets a value indicating if signal names should include the message name as a namespace.
        /// </summary>
        public bool UseFullSignalNames { get; private set; }
    }
}
