/*
 * Backs the column options dialog with two lists: the columns in use, in display order with the
 * fixed columns first, and the columns that can still be added. Add and Remove move entries
 * between the two lists, and MoveUp and MoveDown reorder the non-fixed entries. Each command's
 * enable check reads the matching selection collection. Nothing is stored until Ok, which passes
 * the non-fixed columns to the column options in list order and raises Closed with whether they
 * changed.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows.Data;
    using Qualefen.UI;

    /// <summary>
    /// A class that implements <see cref="ISetupsColumnOptionsViewModel"/> to provide columnOptions
    /// options for the setups window.
    /// </summary>
    internal sealed class SetupsColumnOptionsViewModel : ISetupsColumnOptionsViewModel
    {
        private readonly ISetupsColumnOptions m_columnOptions;

        /// <inheritdoc/>
        public event EventHandler<bool> Closed;

        /// <inheritdoc/>
        public ObservableCollection<ISetupsColumnViewModel> ColumnsInUse { get; } = new ObservableCollection<ISetupsColumnViewModel>();

        /// <inheritdoc/>
        public ObservableCollection<ISetupsColumnViewModel> SelectedColumnsInUse { get; } = new ObservableCollection<ISetupsColumnViewModel>();

        /// <inheritdoc/>
        public ObservableCollection<SetupsDataGridColumn> AvailableColumns { get; } = new ObservableCollection<SetupsDataGridColumn>();

        /// <inheritdoc/>
        public ObservableCollection<SetupsDataGridColumn> SelectedAvailableColumns { get; } = new ObservableCollection<SetupsDataGridColumn>();

        /// <summary>
        /// Initialises a new instance of the <see cref="SetupsColumnOptionsViewModel"/> class.
        /// </summary>
        /// <param name="columnOptions">An instance of the <see cref="ISetupsColumnOptions"/> class.</param>
        public SetupsColumnOptionsViewModel(ISetupsColumnOptions columnOptions)
        {
            // A null argument throws before any command or list is built.
            m_columnOptions = columnOptions ?? throw new ArgumentNullException(nameof(columnOptions));

            OkCommand = new SimpleCommand(OnOk);
            AddCommand = new SimpleCommand(OnAdd, CanAdd);
            MoveUpCommand = new SimpleCommand(OnMoveUp, CanMoveUp);
            MoveDownCommand = new SimpleCommand(OnMoveDown, CanMoveDown);
            RemoveCommand = new SimpleCommand(OnRemove, CanRemove);

            // The sort is set on the shared default view of AvailableColumns, so any binding to
            // that view shows the columns in comparer order whatever order they were inserted in.
            // This includes columns appended by OnRemove.
            var collectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(AvailableColumns);
            collectionView.CustomSort = new EnumLabelComparer<SetupsDataGridColumn>();

            // The fixed columns must occupy the leading indexes, because CanMoveUp uses the fixed
            // column count as the boundary.
            ColumnsInUse.AddRange(SetupsColumnOptions.FixedColumns.Select(column => new SetupsColumnViewModel(column, true)));
            ColumnsInUse.AddRange(columnOptions.SelectedColumns.Select(column => new SetupsColumnViewModel(column, false)));

            // The available list is every selectable column not already in use, so each selectable
            // column starts in exactly one of the two lists.
            var columns = SetupsColumnOptions.AllSelectableColumns.Where(column => !ColumnsInUse.Any(selectedColumn => selectedColumn.Column == column));
            AvailableColumns.AddRange(columns);
        }

        /// <inheritdoc />
        public SimpleCommand AddCommand { get; }

        private void OnAdd()
        {
            // The selection is copied first so the loop is not disturbed if removing from
            // AvailableColumns also changes SelectedAvailableColumns.
            foreach (var column in SelectedAvailableColumns.ToList())
            {
                var columnViewModel = new SetupsColumnViewModel(column, false);
                ColumnsInUse.Add(columnViewModel);
                AvailableColumns.Remove(column);
            }
        }

        private bool CanAdd()
        {
            return SelectedAvailableColumns.Any();
        }

        /// <inheritdoc />
        public SimpleCommand MoveUpCommand { get; }

        private void OnMoveUp()
        {
            // This runs only after CanMoveUp has confirmed exactly one selected, non-fixed column.
            var column = SelectedColumnsInUse.First();
            var index = ColumnsInUse.IndexOf(column);
            ColumnsInUse.Move(index, index - 1);
        }

        private bool CanMoveUp()
        {
            var canExecute = false;

            if (SelectedColumnsInUse.Count == 1)
            {
                var column = SelectedColumnsInUse.First();

                if (column != null && !column.IsFixed)
                {
                    var index = ColumnsInUse.IndexOf(column);
                    // This is the index of the last fixed column. With two fixed columns it is 1:
                    // a column at index 2 gives 1 > 1, which is false, so it cannot move into the
                    // fixed block, while index 3 gives 2 > 1 and can move.
                    var indexFromAbove = SetupsColumnOptions.FixedColumns.Count() - 1;
                    canExecute = (index - 1) > indexFromAbove;
                }
            }

            return canExecute;
        }

        /// <inheritdoc />
        public SimpleCommand MoveDownCommand { get; }

        private void OnMoveDown()
        {
            var column = SelectedColumnsInUse.First();
            var index = ColumnsInUse.IndexOf(column);
            ColumnsInUse.Move(index, index + 1);
        }

        private bool CanMoveDown()
        {
            var canExecute = false;

            if (SelectedColumnsInUse.Count == 1)
            {
                var column = SelectedColumnsInUse.First();

                if (column != null && !column.IsFixed)
                {
                    // This is true unless the column is last. With five columns, index 4 gives 5 <
                    // 5, which is false.
                    canExecute = ColumnsInUse.IndexOf(column) + 1 < ColumnsInUse.Count();
                }
            }

            return canExecute;
        }

        /// <inheritdoc />
        public SimpleCommand RemoveCommand { get; }

        private void OnRemove()
        {
            // Fixed entries are filtered out so they can never leave the list. The snapshot keeps
            // the enumeration valid while ColumnsInUse changes.
            foreach (var column in SelectedColumnsInUse.Where(x => !x.IsFixed).ToList())
            {
                ColumnsInUse.Remove(column);
                AvailableColumns.Add(column.Column);
            }
        }

        private bool CanRemove()
        {
            return SelectedColumnsInUse.Any(column => !column.IsFixed);
        }

        /// <inheritdoc />
        public SimpleCommand OkCommand { get; }

        private void OnOk()
        {
            // Fixed columns are excluded because SetupsColumnOptions adds them separately. The
            // order of ColumnsInUse becomes the stored order, and the result is false when that
            // sequence equals the current selection.
            var changed = m_columnOptions.SetSelectedColumns(ColumnsInUse.Where(x => !x.IsFixed).Select(x => x.Column));
            // The flag travels with Closed. The dialog window uses it as its DialogResult before
            // closing.
            Closed?.Invoke(this, changed);
        }
    }
}
