using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents which threshold should be used.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [Flags]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames")]
    public enum ThresholdUsage
    {
        /// <summary>
        /// The upper threshold should be used.
        /// </summary>
        Upper = 0x1,

        /// <summary>
        /// The lower threshold should be used.
        /// </summary>
        Lower = 0x2,

        /// <summary>
        /// Both thresholds should be used.
        /// </summary>
        Both = Upper | Lower
    }
}
