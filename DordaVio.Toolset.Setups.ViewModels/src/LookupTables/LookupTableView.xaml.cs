/*
 * Builds the lookup table grid's columns in code from the view model held in DataContext, adding
 * one text column for each entry in the first row's Values. The view model is read at construction
 * and again on every DataContext change. Handlers are detached from the old view model before they
 * are attached to the new one. Adding or removing rows, or adding or removing entries in the first
 * row's Values, rebuilds the columns. Preview handlers on the cells block mouse, F2 and text input
 * on the top-left cell when the table has more than one dimension.
 */
namespace DordaVio.Toolset.Setups.ViewModels.LookupTables
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Input;
    using DordaVio.Toolset.Setups.LookupTables;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Elemnt to present LookupTableViewModel.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public partial class LookupTableView : UserControl
    {
        /// <summary>
        /// Cached view model; both collection subscriptions go through it so they can be detached
        /// again when DataContext changes.
        /// </summary>
        LookupTableViewModel m_viewModel;

        /** <inheritdoc /> */
        public LookupTableView()
        {
            InitializeComponent();
            // The direct cast throws if DataContext is a non-null object of another type; a null
            // DataContext leaves the field null and the grid without columns.
            m_viewModel = (LookupTableViewModel)this.DataContext;
            if (m_viewModel != null)
            {
                m_viewModel.Rows.CollectionChanged += new NotifyCollectionChangedEventHandler(Rows_CollectionChanged);
                // The column count follows the first row's Values, so that collection is watched
                // as well, through the same handler.
                m_viewModel.Rows[0].Values.CollectionChanged += new NotifyCollectionChangedEventHandler(Rows_CollectionChanged);
            }
            // Any later DataContext assignment goes through this handler, which moves the
            // subscriptions and rebuilds the columns.
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(MainWindow_DataContextChanged);
            UpdateLookupTableGridColumns();
        }

        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_viewModel != null)
            {
                // A freshly created delegate still unsubscribes, because delegate equality
                // compares target and method rather than instance.
                m_viewModel.Rows.CollectionChanged -= new NotifyCollectionChangedEventHandler(Rows_CollectionChanged);
                m_viewModel.Rows[0].Values.CollectionChanged -= new NotifyCollectionChangedEventHandler(Rows_CollectionChanged);
            }

            m_viewModel = (LookupTableViewModel)this.DataContext;
            if (m_viewModel != null)
            {
                m_viewModel.Rows.CollectionChanged += new NotifyCollectionChangedEventHandler(Rows_CollectionChanged);
                m_viewModel.Rows[0].Values.CollectionChanged += new NotifyCollectionChangedEventHandler(Rows_CollectionChanged);
            }

            UpdateLookupTableGridColumns();
        }

        /// <summary>
        /// Shared by the row collection and the first row's Values, so adding a row also triggers a
        /// full column rebuild.
        /// </summary>
        private void Rows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove rebuild; Replace, Move and Reset leave the existing columns
            // unchanged.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                    this.UpdateLookupTableGridColumns();
                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                case NotifyCollectionChangedAction.Reset:
                default:
                    break;
            }
        }

        private void UpdateLookupTableGridColumns()
        {
            // Clearing first keeps a rebuild from appending duplicate columns; with no view model
            // the grid ends up empty.
            this.lookupTableGrid.Columns.Clear();
            if (m_viewModel != null)
            {
                // For example, a first row with three values gives columns bound to
                // Values[0].Contents, Values[1].Contents and Values[2].Contents.
                for (int i = 0; i < m_viewModel.Rows[0].Values.Count; i++)
                {
                    Style cellStyle;
                    if (i == 0)
                    {
                        // The as cast yields null if the resource is missing or is not a Style,
                        // and the column then gets no cell style.
                        cellStyle = this.Resources["Axis1CellStyle"] as Style;
                    }
                    else
                    {
                        cellStyle = this.Resources["Axis2AndOutputCellStyle"] as Style;
                    }

                    var newColumn = new DataGridTextColumn()
                    {
                        Binding = new System.Windows.Data.Binding("Values[" + i + "].Contents"),
                        CellStyle = cellStyle,
                    };
                    this.lookupTableGrid.Columns.Add(newColumn);
                }
            }
        }

        private void DataGridCell_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from reaching the cell, so the protected cell is
            // not clicked into.
            e.Handled = HandleEditingOfFirstCell(sender);
        }

        private void DataGridCell_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only F2 is intercepted; every other key passes through to the grid.
            if (e.Key == Key.F2)
            {
                e.Handled = HandleEditingOfFirstCell(sender);
            }
        }

        private void DataGridCell_PreviewTextInput(object sender, RoutedEventArgs e)
        {
            e.Handled = HandleEditingOfFirstCell(sender);
        }

        /// <summary>
        /// Returns true only for a multi-dimensional table when the sender is a selected cell and
        /// the grid's current item and current column are both at index 0. The position comes from
        /// the grid's CurrentItem and CurrentColumn, not from the sender. With one dimension it is
        /// always false.
        /// </summary>
        private bool HandleEditingOfFirstCell(object sender)
        {
            bool handled = false;

            if (m_viewModel != null && m_viewModel.LookupTable.Dimensions > 1)
            {
                DataGridCell cell = sender as DataGridCell;

                if (cell != null
                    && cell.IsSelected
                    && this.lookupTableGrid.Items.IndexOf(this.lookupTableGrid.CurrentItem) == 0
                    && this.lookupTableGrid.Columns.IndexOf(this.lookupTableGrid.CurrentColumn) == 0)
                {
                    handled = true;
                }
            }

            return handled;
        }
    }
}
