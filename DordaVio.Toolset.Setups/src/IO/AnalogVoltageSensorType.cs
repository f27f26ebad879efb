using System;

namespace DordaVio.Toolset.Setups.IO
{
    /// <summary>
    /// Represents the analog voltage sensor type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [EnumResourceManagerForLabels(typeof(IOResources))]
    public enum AnalogVoltageSensorType
    {
        /// <summary>
        /// Standard (e.g., potentiometer).
        /// </summary>
        Standard,

        /// <summary>
        /// K-type thermocouple.
        /// </summary>
        KTypeThermocouple
    }
}
