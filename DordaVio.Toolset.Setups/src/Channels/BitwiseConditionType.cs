using System;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents a bitwise condition type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [DordaVio.Toolset.EnumResourceManagerForLabels(typeof(ChannelResources))]
    public enum BitwiseConditionType
    {
        /// <summary>
        /// A simple condition.
        /// </summary>
        Simple,

        /// <summary>
        /// A compound condition.
        /// </summary>
        Compound,

        /// <summary>
        /// A threshold condition.
        /// </summary>
        Threshold
    }
}
