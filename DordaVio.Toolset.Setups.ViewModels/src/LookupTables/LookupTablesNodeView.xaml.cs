namespace DordaVio.Toolset.Setups.ViewModels.LookupTables
{
    using System;
    using System.Windows.Controls;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// The page of the lookup tables node: its tables, the one current shown for editing.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [NoAutoTitle]
    public partial class LookupTablesNodeView : UserControl
    {
        public LookupTablesNodeView()
        {
            InitializeComponent();
        }

        private void TableList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The tables selected in the list are the ones the remove and export commands act on.
            var viewModel = DataContext as LookupTablesNodeRootViewModel;
            if (viewModel != null)
            {
                foreach (LookupTableViewModel removed in e.RemovedItems)
                {
                    viewModel.LookupTables.SelectedItems.Remove(removed);
                }

                foreach (LookupTableViewModel added in e.AddedItems)
                {
                    if (!viewModel.LookupTables.SelectedItems.Contains(added))
                    {
                        viewModel.LookupTables.SelectedItems.Add(added);
                    }
                }
            }
        }
    }
}
