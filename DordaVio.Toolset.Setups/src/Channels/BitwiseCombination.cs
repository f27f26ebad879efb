using System;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents a bitwise combination.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum BitwiseCombination
    {
        /// <summary>
        /// Conditions are combined with a logical and.
        /// </summary>
        And,

        /// <summary>
        /// Conditions are combined with a logical or.
        /// </summary>
        Or
    }
}
