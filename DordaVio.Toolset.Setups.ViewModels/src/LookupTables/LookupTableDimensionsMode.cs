/*
 * Declares whether a lookup table has one or two dimensions; the values start at 1, so each equals
 * its dimension count and zero has no name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.LookupTables;

namespace DordaVio.Toolset.Setups.ViewModels.LookupTables
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    [EnumResourceManagerForLabels(typeof(LookupTablesResources))]
    public enum LookupTableDimensionsMode
    {
        OneDimensional = 1,

        TwoDimensional = 2,
    }
}
