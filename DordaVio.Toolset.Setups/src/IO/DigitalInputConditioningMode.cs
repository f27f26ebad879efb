using System;

namespace DordaVio.Toolset.Setups.IO
{
    /// <summary>
    /// Represents digital input conditioning modes.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [EnumResourceManagerForLabels(typeof(IOResources))]
    public enum DigitalInputConditioningMode
    {
        /// <summary>
        /// Active input conditioning.
        /// </summary>
        Active,

        /// <summary>
        /// Passive input conditioning.
        /// </summary>
        Passive,

        /// <summary>
        /// Pull down.
        /// </summary>
        PullDown,

        /// <summary>
        /// Passive crankshaft input conditioning.
        /// </summary>
        PassiveCrankshaft,

        /// <summary>
        /// DF11 input conditioning.
        /// </summary>
        DF11I
    }
}
