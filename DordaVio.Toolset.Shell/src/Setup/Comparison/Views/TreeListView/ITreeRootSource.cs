/*
 * Supplies the top-level object pairs that an ITreeList shows, with a ChildrenChanged event that
 * signals a change to that set.
 */
using System;
using System.Collections.Generic;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView
{
    public interface ITreeRootSource
    {
        IEnumerable<IObjectPairViewModel> Children { get; }

        event EventHandler ChildrenChanged;
    }
}
