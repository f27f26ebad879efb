/*
 * Declares a node in an ITreeList. It links a wrapped Item to its Parent, its Children and its
 * owning Tree, exposes expansion, visibility and depth (Level) for display, and offers a
 * PropertyChanged event for binding.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView
{
    /// <summary>
    /// Exposes a node in a <see cref="ITreeList"/>.
    /// </summary>
    public interface ITreeNode
    {
        Collection<ITreeNode> Children { get; }
        bool IsExpandable { get; }
        bool IsExpanded { get; set; }
        bool IsVisible { get; }
        bool IsLastVisibleChild { get; }
        int Level { get; }
        ITreeNode Parent { get; set; }
        ITreeList Tree { get; }
        object Item { get; }
        event PropertyChangedEventHandler PropertyChanged;
        void SetIsExpanded(bool expandNode, bool updateNodesCollection);
    }
}
