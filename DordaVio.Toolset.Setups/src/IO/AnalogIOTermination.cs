using System;

namespace DordaVio.Toolset.Setups.IO
{
    /// <summary>
    /// Represents termination for analog outputs.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [EnumResourceManagerForLabels(typeof(IOResources))]
    public enum AnalogIOTermination
    {
        /// <summary>
        /// No derating or protection.
        /// </summary>
        None,

        /// <summary>
        /// A 15k to 1.5k ohm pull up is added.
        /// </summary>
        PullUp,

        /// <summary>
        /// A 15k to 1.5k ohm pull down is added.
        /// </summary>
        PullDown
    }
}
