/*
 * Grid for coefficient tables that allows the inherited copy-paste behaviour only while its
 * DataContext is a writable CoefficientsFunctionViewModel, and hands pasted cells to that view
 * model. The paste-enable check and the paste itself both cast DataContext and test IsReadOnly, so
 * they agree on when pasting is allowed.
 */
using DordaVio.Toolset.Controls;

namespace DordaVio.Toolset.Setups.ViewModels.Functions
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows.Input;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class CoefficientsDataGrid : CopyPasteDataGrid
    {
        public CoefficientsDataGrid()
        {

        }

        protected override void OnCanExecutePaste(CanExecuteRoutedEventArgs args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            // The cast throws InvalidCastException if DataContext holds another type; a null
            // DataContext passes the cast and disables paste.
            var vm = (CoefficientsFunctionViewModel)DataContext;
            if (vm != null && !vm.IsReadOnly)
            {
                base.OnCanExecutePaste(args);
            }
            else
            {
                // Marking the event handled stops it routing further, so no outer handler can
                // enable paste.
                args.CanExecute = false;
                args.Handled = true;
            }
        }

        protected override void OnPaste(Collection<String[]> clipboardData, Int32 startRowIndex, Int32 startColumnIndex)
        {
            var vm = (CoefficientsFunctionViewModel)DataContext;
            if (vm != null && !vm.IsReadOnly)
            {
                // Must clear myself to disable auto-syncing rows with this collection because it does not yet support INotifyCollectionChanged.
                DataContext = null;
                vm.Paste(clipboardData, startRowIndex, startColumnIndex);
                // Restoring the same view model makes the grid's bindings read the rows that Paste
                // changed.
                DataContext = vm;
            }
        }
    }
}
