using System;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents a threshold comparison type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum ThresholdComparisonType
    {
        /// <summary>
        /// Value must be less than threshold.
        /// </summary>
        LessThan,

        /// <summary>
        /// Value must be less than or equal to threshold.
        /// </summary>
        LessThanOrEqual,

        /// <summary>
        /// Value must be greater than threshold.
        /// </summary>
        GreaterThan,

        /// <summary>
        /// Value must be greater than or equal to threshold.
        /// </summary>
        GreaterThanOrEqual
    }
}
