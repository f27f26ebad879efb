/*
 * Declares the unit-mapping kinds; Empty is 0, and so the default, and sits outside the region
 * that groups the other four.
 */
using System;

namespace DordaVio.Toolset.Setups.ViewModels.Streams.Units
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [EnumResourceManagerForLabels(typeof(UnitMappingResources))]
    public enum UnitMappingType
    {
        Empty,

        #region ResourceBased Values
        None,

        Standard,

        Custom,

        Default,
        #endregion
    }
}
