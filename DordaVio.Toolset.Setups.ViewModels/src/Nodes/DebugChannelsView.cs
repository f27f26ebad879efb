/*
 * Declares the two ways debug channels can be viewed, Predefined (0) and Advanced (1).
 */
using System;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [EnumResourceManagerForLabels(typeof(Toolset.Setups.ViewModels.Properties.Resources))]
    public enum DebugChannelsView
    {
        Predefined,
        Advanced,
    }
}
