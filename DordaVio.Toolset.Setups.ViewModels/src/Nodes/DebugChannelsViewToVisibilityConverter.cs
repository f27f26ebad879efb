/*
 * Declares a closed ConditionalConverter from DebugChannelsView values to Visibility; all of its
 * behaviour comes from the generic base class.
 */
using System;
using System.Windows;
using Data = System.Windows.Data;
using Diagnostics = System.Diagnostics;
using DordaVio.Toolset.Converters;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class DebugChannelsViewToVisibilityConverter : ConditionalConverter<DebugChannelsView, Visibility> {
    }
}
