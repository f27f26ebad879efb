using System;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents a bitwise test.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum BitwiseTest
    {
        /// <summary>
        /// Value should equal mask.
        /// </summary>
        Equals,

        /// <summary>
        /// Value should not equal mask.
        /// </summary>
        NotEquals
    }
}
