using System;

namespace DordaVio.Toolset.Setups.IO
{
    /// <summary>
    /// Represents digital input types.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [EnumResourceManagerForLabels(typeof(IOResources))]
    public enum DigitalInputType
    {
        /// <summary>
        /// A level digital input type is one whose value is determined by its level,
        /// whether it is high or low.
        /// </summary>
        Level,

        /// <summary>
        /// A pulse digital input type is one whose value is determined by counting a
        /// number of edges within a window of time.
        /// </summary>
        Pulse,

        /// <summary>
        /// A beacon digital input type is one whose value is determined by pulse trains.
        /// </summary>
        Beacon
    }
}
