namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    using System;
    using System.Windows.Controls;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// The page of the math node: its math channels, the one current shown for editing.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [NoAutoTitle]
    public partial class MathNodeView : UserControl
    {
        public MathNodeView()
        {
            InitializeComponent();
        }

        private void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The channels selected in the list are the ones the remove and export commands act on.
            var viewModel = DataContext as MathNodeRootViewModel;
            if (viewModel != null)
            {
                foreach (MathChannelViewModel removed in e.RemovedItems)
                {
                    viewModel.MathChannels.SelectedItems.Remove(removed);
                }

                foreach (MathChannelViewModel added in e.AddedItems)
                {
                    if (!viewModel.MathChannels.SelectedItems.Contains(added))
                    {
                        viewModel.MathChannels.SelectedItems.Add(added);
                    }
                }
            }
        }
    }
}
