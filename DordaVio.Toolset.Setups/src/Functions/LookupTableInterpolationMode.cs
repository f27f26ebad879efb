using System;

namespace DordaVio.Toolset.Setups.Functions
{
    /// <summary>
    /// Represents the interpolation mode for a <see cref="UnidimensionalLookupTableFunction" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [EnumResourceManagerForLabels(typeof(FunctionsResources))]
    public enum LookupTableInterpolationMode
    {
        /// <summary>
        /// Attempt to interpolate within the table.
        /// </summary>
        Interpolate,

        /// <summary>
        /// If a lookup fails on lookup, interpolate one end of the table (or both ends) outside the table.
        /// </summary>
        Extrapolate,

        /// <summary>
        /// If a lookup fails on lookup, use the closest value in the table.
        /// </summary>
        SampleAndHold
    }
}
