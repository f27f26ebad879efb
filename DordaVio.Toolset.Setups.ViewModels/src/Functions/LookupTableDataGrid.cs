/*
 * Lookup-table grid that allows inherited paste only when its DataContext is a
 * UnidimensionalLookupTableFunctionEditorViewModel that is not read-only, and passes the clipboard
 * cells with their start row and column to that view model. The can-execute check and OnPaste use
 * the same condition, so the command is never enabled when OnPaste would ignore the paste.
 */
using DordaVio.Toolset.Controls;

namespace DordaVio.Toolset.Setups.ViewModels.Functions
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows.Input;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class LookupTableDataGrid : CopyPasteDataGrid
    {
        public LookupTableDataGrid()
        {

        }

        protected override void OnCanExecutePaste(CanExecuteRoutedEventArgs args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            // Any other DataContext type makes this cast throw; null is allowed and blocks
            // pasting.
            var vm = (UnidimensionalLookupTableFunctionEditorViewModel)DataContext;
            if (vm != null && !vm.IsReadOnly)
            {
                base.OnCanExecutePaste(args);
            }
            else
            {
                // Handled = true keeps the routed command from reaching handlers that might report
                // it as executable.
                args.CanExecute = false;
                args.Handled = true;
            }
        }

        protected override void OnPaste(Collection<String[]> clipboardData, Int32 startRowIndex, Int32 startColumnIndex)
        {
            var vm = (UnidimensionalLookupTableFunctionEditorViewModel)DataContext;
            if (vm != null && !vm.IsReadOnly)
            {
                // Must clear myself to disable auto-syncing rows with this collection because it does not yet support INotifyCollectionChanged.
                DataContext = null;
                vm.Paste(clipboardData, startRowIndex, startColumnIndex);
                // Putting the view model back rebinds the grid, so it shows the rows after the
                // paste.
                DataContext = vm;
            }
        }
    }
}
