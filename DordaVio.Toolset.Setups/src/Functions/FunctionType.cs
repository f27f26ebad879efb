using System;

namespace DordaVio.Toolset.Setups.Functions
{
    /// <summary>
    /// Represents a function type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [EnumResourceManagerForLabels(typeof(FunctionsResources))]
    public enum FunctionType
    {
        /// <summary>
        /// The function is a gain/offset (y=mx+b) function.
        /// </summary>
        GainOffset,

        /// <summary>
        /// The function is a polynomial function with configurable coefficients.
        /// </summary>
        Coefficients,

        /// <summary>
        /// The function is a uni-dimensional lookup table.
        /// </summary>
        UnidimensionalLookupTable
    }
}
