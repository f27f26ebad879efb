using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView
{
    /// <summary>
    /// The tree list of a tree list view.
    /// </summary>
    public interface ITreeList
    {
        /// <summary>
        /// Gets or sets a source for the tree list.
        /// </summary>
        ITreeRootSource Source { get; set; }


        /// <summary>
        /// Gets the root node of the tree list.
        /// </summary>
        ITreeNode Root { get; }

        /// <summary>
        /// Gets the collection of items to be displayed by the tree list.
        /// </summary>
        ObservableCollectionWithRange<ITreeNode> DisplayedNodes { get; }
        
        /// <summary>
        /// Gett the <see cref="T:System.Windows.Controls.ItemContainerGenerator"/> for this tree list.
        /// </summary>
        ItemContainerGenerator ItemContainerGenerator { get; }

        /// <summary>
        /// Removes the children from the display collection of displayed nodes.
        /// </summary>
        void RemoveChildrenFromDisplayNodes(ITreeNode parent);

        /// <summary>
        /// Adds the children of the specified node to the collection of displayed nodes.
        /// </summary>
        void AddChildrenToDisplayedNodes(ITreeNode parent);
    }
}
