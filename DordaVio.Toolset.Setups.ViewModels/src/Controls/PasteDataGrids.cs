// The data grids that paste a table from the clipboard. Only this assembly's grids derive from them, so they stand
// here, in the namespace their users import.

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DordaVio.Toolset.Controls
{
    /// <summary>
    /// A data grid that copies its cells as text (tab between cells, a line per row) and pastes such text from the
    /// clipboard from the current cell on.
    /// </summary>
    public class CopyPasteDataGrid : DataGrid
    {
        public CopyPasteDataGrid()
        {
            ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (sender, e) => Paste(), (sender, e) => OnCanExecutePaste(e)));
        }

        /// <summary>
        /// Whether paste is offered: when the clipboard holds text.
        /// </summary>
        protected virtual void OnCanExecutePaste(CanExecuteRoutedEventArgs args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            args.CanExecute = Clipboard.ContainsText();
            args.Handled = true;
        }

        /// <summary>
        /// Writes the clipboard's rows of cells into the grid, the first at the row and column given.
        /// </summary>
        protected virtual void OnPaste(Collection<string[]> clipboardData, int startRowIndex, int startColumnIndex)
        {
            if (clipboardData == null)
                throw new ArgumentNullException(nameof(clipboardData));

            for (int row = 0; row < clipboardData.Count; row++)
            {
                for (int column = 0; column < clipboardData[row].Length; column++)
                {
                    ClipboardTable.PasteCell(this, clipboardData[row][column], startRowIndex + row, startColumnIndex + column);
                }
            }
        }

        private void Paste()
        {
            int row;
            int column;
            ClipboardTable.GetStart(this, out row, out column);
            OnPaste(ClipboardTable.Read(), row, column);
        }
    }

    /// <summary>
    /// A data grid that pastes the clipboard's cells (tab between cells, a line per row) from the current cell on,
    /// each value formatted first.
    /// </summary>
    public class PasteableDataGrid : DataGrid
    {
        public PasteableDataGrid()
        {
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (sender, e) => Paste(), (sender, e) => e.CanExecute = Clipboard.ContainsText()));
        }

        /// <summary>
        /// The value a cell of clipboard text stands for (the text itself unless overridden).
        /// </summary>
        protected virtual object OnFormatClipboardCellValue(string cellValue)
        {
            return cellValue;
        }

        /// <summary>
        /// Writes a pasted value into the cell of the row and column given (as displayed); cells outside the grid are left.
        /// </summary>
        protected virtual void OnPasteFormattedValue(object formattedValue, int displayRowIndex, int displayColumnIndex)
        {
            ClipboardTable.PasteCell(this, formattedValue, displayRowIndex, displayColumnIndex);
        }

        private void Paste()
        {
            int startRow;
            int startColumn;
            ClipboardTable.GetStart(this, out startRow, out startColumn);
            var data = ClipboardTable.Read();
            for (int row = 0; row < data.Count; row++)
            {
                for (int column = 0; column < data[row].Length; column++)
                {
                    OnPasteFormattedValue(OnFormatClipboardCellValue(data[row][column]), startRow + row, startColumn + column);
                }
            }
        }
    }

    /// <summary>
    /// Reading a table from the clipboard and writing its cells into a data grid.
    /// </summary>
    internal static class ClipboardTable
    {
        /// <summary>
        /// The rows of the clipboard's text, each split into its cells (a last empty line is no row).
        /// </summary>
        public static Collection<string[]> Read()
        {
            var lines = (Clipboard.GetText() ?? string.Empty).Replace("\r\n", "\n").Split('\n').ToList();
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
                lines.RemoveAt(lines.Count - 1);
            return new Collection<string[]>(lines.Select(line => line.Split('\t')).ToList());
        }

        /// <summary>
        /// The row and column (as displayed) of the grid's current cell, or the first cell.
        /// </summary>
        public static void GetStart(DataGrid grid, out int row, out int column)
        {
            row = Math.Max(0, grid.Items.IndexOf(grid.CurrentItem));
            column = grid.CurrentColumn != null ? grid.CurrentColumn.DisplayIndex : 0;
        }

        /// <summary>
        /// Writes the value into the cell through its column's binding; a cell outside the grid is left.
        /// </summary>
        public static void PasteCell(DataGrid grid, object value, int row, int column)
        {
            if (row < 0 || row >= grid.Items.Count || column < 0 || column >= grid.Columns.Count)
                return;
            var item = grid.Items[row];
            if (item == System.Windows.Data.CollectionView.NewItemPlaceholder)
                return;
            grid.ColumnFromDisplayIndex(column).OnPastingCellClipboardContent(item, value);
        }
    }
}
