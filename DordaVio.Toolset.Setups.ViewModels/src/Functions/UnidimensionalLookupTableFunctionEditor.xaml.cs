/*
 * Code-behind for the lookup-table editor view that keeps the entries grid's row validation in
 * step with the edited function's error state. When the data context changes, it moves its
 * ErrorsChanged subscription from the old view model's Function to the new one. Each error change
 * then re-validates every row the grid has currently realized.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Setups.ViewModels.Functions
{
    /// <summary>
    /// Interaction logic for UnidimensionalLookupTableFunctionEditor.xaml
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public partial class UnidimensionalLookupTableFunctionEditor
    {
        public UnidimensionalLookupTableFunctionEditor()
        {
            InitializeComponent();
            DataContextChanged += UnidimensionalLookupTableFunctionEditor_DataContextChanged;
        }

        private void UnidimensionalLookupTableFunctionEditor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UnidimensionalLookupTableFunctionEditorViewModel oldViewModel = e.OldValue as UnidimensionalLookupTableFunctionEditorViewModel;

            // Unsubscribing from the previous function stops it from reaching this view after the
            // view has moved to another view model.
            if (oldViewModel != null)
            {
                oldViewModel.Function.ErrorsChanged -= Function_ErrorsChanged;
            }

            UnidimensionalLookupTableFunctionEditorViewModel newViewModel = e.NewValue as UnidimensionalLookupTableFunctionEditorViewModel;

            if (newViewModel != null)
            {
                newViewModel.Function.ErrorsChanged += Function_ErrorsChanged;
            }
        }

        private void Function_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            if (this.Entries != null && this.Entries.ItemsSource != null)
            {
                foreach (object obj in this.Entries.ItemsSource)
                {
                    // Rows that have no container, such as virtualized or off-screen rows, return
                    // null and are skipped. ValidateWithoutUpdate re-runs the row's binding group
                    // rules without writing values back to the source.
                    DataGridRow dataGridRow = this.Entries.ItemContainerGenerator.ContainerFromItem(obj) as DataGridRow;

                    if (dataGridRow != null)
                    {
                        dataGridRow.BindingGroup.ValidateWithoutUpdate();
                    }
                }
            }
        }
    }
}
