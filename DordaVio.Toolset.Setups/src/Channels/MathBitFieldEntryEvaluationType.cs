using System;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents the evaluation type of <see cref="BitFieldMathChannelEntry" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum MathBitFieldEntryEvaluationType
    {
        /// <summary>
        /// This entry is enabled using only its <see cref="BitFieldMathChannelEntry.BitMask" />.
        /// </summary>
        Bitwise,

        /// <summary>
        /// This entry is enabled using only its <see cref="BitFieldMathChannelEntry.UpperThreshold" /> and
        /// <see cref="BitFieldMathChannelEntry.LowerThreshold" />.
        /// </summary>
        Threshold,

        /// <summary>
        /// This entry cannot be used to enable itself.
        /// </summary>
        None
    }
}
