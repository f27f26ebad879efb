/*
 * Code-behind for a grid of channels against rate tables. When a root view model arrives it
 * rebuilds the columns: a read-only channel-name column, then one DataGridRateColumn per rate
 * table, bound by position. Header clicks tell the view model which table to compare and in which
 * direction, then refresh its rows. Selection changes narrow each selected rate column's editing
 * choices to rates that every selected channel and table accept. The m_isEditable flag is set by a
 * preview mouse press and cleared after each selection change, so only mouse-driven selection
 * opens an editor at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.ViewModels;
using Qualefen.UI;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    /// <summary>
    /// Interaction logic for ChannelRatesView.xaml
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [NoAutoTitleAttribute]
    [HandlesScrolling]
    public partial class ChannelRatesView
    {

        /// <summary>
        /// Whether to set the current cell to allow editable.
        /// </summary>
        private bool m_isEditable;

        public ChannelRatesView()
        {
            InitializeComponent();
            DataGrid.DataContextChanged += DataGrid_DataContextChanged;
            DataGrid.SelectedCellsChanged += DataGrid_SelectedCellsChanged;
            DataGrid.Sorting += DataGrid_Sorting;
            DataGrid.ItemContainerGenerator.StatusChanged += DataGridItemContainerGenerator_StatusChanged;
        }

        /// <summary>
        /// Replaces the grid's own sorting with sorting done by the view model, and e.Handled stops
        /// the default sort. The clicked column goes from none to Descending, from Ascending to
        /// Descending, and from Descending to Ascending, and every other column loses its arrow.
        /// </summary>
        void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            ChannelRatesRootViewModel vm = DataContext as ChannelRatesRootViewModel;
            if (vm != null)
            {
                // tableIndex counts the columns before the clicked one, starting at -1 to skip the
                // channel column. passedHeader is set before the count check, so the clicked
                // column itself is not counted. With Channels, T0, T1, a click on T1 counts
                // Channels and T0 and gives 1; a click on Channels gives -1.
                int tableIndex = -1;
                var passedHeader = false;
                var sortDirection = ListSortDirection.Descending;
                foreach (DataGridColumn column in DataGrid.Columns)
                {
                    if (column == e.Column)
                    {
                        passedHeader = true;
                        if (column.SortDirection.HasValue)
                        {
                            var direction = column.SortDirection.Value;
                            if (direction == ListSortDirection.Ascending)
                            {
                                column.SortDirection = ListSortDirection.Descending;
                            }
                            else
                            {
                                column.SortDirection = ListSortDirection.Ascending;
                                sortDirection = ListSortDirection.Ascending;
                            }
                        }
                        else
                        {
                            column.SortDirection = ListSortDirection.Descending;
                        }
                    }
                    else
                    {
                        column.SortDirection = null;
                    }
                    if (!passedHeader)
                    {
                        ++tableIndex;
                    }
                }

                vm.RateTableToCompare = tableIndex;
                vm.ComparingRates = e.Column is DataGridRateColumn;
                vm.SortDirection = sortDirection;
                // The grid's sort is cancelled, so refreshing the view model's rows is what
                // applies the new order.
                vm.Rows.Refresh();
                e.Handled = true;
            }
        }

        void DataGridItemContainerGenerator_StatusChanged(object sender, EventArgs eventArgs)
        {
            // Once row containers exist, focus moves into the first row. InvokeAsync queues this
            // on the dispatcher instead of running it inside the status event. ContainerFromIndex
            // gives null when there is no row 0, and then nothing happens.
            if (DataGrid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                Dispatcher.InvokeAsync(SetFocusOnCell00);
            }
        }

        private void SetFocusOnCell00()
        {
            var row00 = (DataGridRow)DataGrid.ItemContainerGenerator.ContainerFromIndex(0);
            if (row00 != null)
            {
                row00.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Only a selection change that follows a preview mouse press passes true here. Clicking a
        /// rate cell therefore opens its editor, while keyboard moves only refresh the choices.
        /// </summary>
        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            var vm = DataContext as ChannelRatesRootViewModel;
            if (vm != null && vm.Node.Setup != null)
            {
                PrepareCellForEditing(vm, m_isEditable);
                m_isEditable = false;
            }
        }

        /// <summary>
        /// Narrows the editing choices of the selected rate columns to system rates from 0 up to a
        /// limit. The limit is the smallest MaximumRate among the selected tables, lowered to the
        /// largest MaximumRate among the selected channels when that value is smaller and not
        /// negative. For example, channels with 48000 and 96000 give 96000, and tables with 192000
        /// and 48000 give 48000. Since 96000 is not below 48000, rates 0 to 48000 are offered.
        /// </summary>
        private void PrepareCellForEditing(ChannelRatesRootViewModel vm, bool startEdit)
        {
            var currentMax = Int32.MinValue;
            var accumulatedMax = Int32.MaxValue;
            List<ChannelKey> channelRows = new List<ChannelKey>();
            List<DataGridRateColumn> currentRateColumns = new List<DataGridRateColumn>();
            // gather the selected channels, their maximum rates and the selected rate columns
            foreach (var cell in DataGrid.SelectedCells)
            {
                var row = cell.Item as ChannelRatesRowViewModel;
                // channelRows stays sorted by the comparer, so BinarySearch finds repeats. A
                // negative result is the complement of the insertion point, and each channel's
                // maximum counts once however many of its cells are selected.
                var i = channelRows.BinarySearch(row.Channel, ResourceKeyComparer<ChannelKey>.Default);
                if (i < 0)
                {
                    var rowMax = row.MaximumRate;
                    if (rowMax > currentMax)
                    {
                        currentMax = rowMax;
                    }
                    channelRows.Insert(~i, row.Channel);
                }
                var column = cell.Column as DataGridRateColumn;
                if (column != null && !currentRateColumns.Contains(column))
                {
                    // Column 0 is the channel column, so j is the rate table's position in
                    // vm.RateTables. IndexOf uses collection order, not display order.
                    var j = DataGrid.Columns.IndexOf(column) - 1;
                    if (j >= 0)
                    {
                        var vmTable = vm.RateTables.ElementAt(j);
                        if (accumulatedMax > vmTable.MaximumRate)
                        {
                            accumulatedMax = vmTable.MaximumRate;
                        }
                        currentRateColumns.Add(column);
                    }
                }
            }
            // With no rows seen, currentMax is still Int32.MinValue and leaves the table limit
            // alone.
            if (currentMax >= 0 && currentMax < accumulatedMax)
            {
                accumulatedMax = currentMax;
            }
            var rates = vm.Node.Setup.DeviceParameters.SystemRates.Where(rate => rate >= 0 && rate <= accumulatedMax).ToList();
            var lookupItems = RatesText.ConvertRatesToRateViewModels(rates, true, false);

            foreach (var column in currentRateColumns)
            {
                column.EditingItemsSource = lookupItems;
            }

            // start editing
            var cellInfo = DataGrid.CurrentCell;
            if (cellInfo.IsValid)
            {
                var dgCol = cellInfo.Column as DataGridRateColumn;
                // Editing starts only when it is asked for and the current cell is itself selected
                // in one of the narrowed rate columns, so the editor opens with the narrowed list.
                if (dgCol != null && startEdit && currentRateColumns.Contains(dgCol))
                {
                    if (DataGrid.SelectedCells.Contains(cellInfo))
                    {
                        DataGrid.BeginEdit();
                    }
                }
            }
        }

        void DataGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = e.NewValue as ChannelRatesRootViewModel;
            if (vm != null)
            {
                // DataGridColumn inherits no DataContext, so each header binds to the spy, whose
                // DataContext is the view model. The path DataContext.RateTables[k] then reads the
                // k-th table.
                var spy = new DataContextSpy { DataContext = vm };
                var columns = DataGrid.Columns;
                columns.Clear();

                // first column
                var col = new DataGridTemplateColumn
                {
                    IsReadOnly = true,
                    CellTemplate = Resources["ChannelNameTemplate"] as System.Windows.DataTemplate,
                    Header = "Channels",
                    SortDirection = ListSortDirection.Descending,
                    SortMemberPath = "Channel.Name",
                    ClipboardContentBinding = new Binding("Channel.Name"),
                };
                columns.Add(col);

                // rate columns
                var colIndex = 0;
                foreach (var table in vm.RateTables)
                {
                    // Column k binds to the row's indexer as "[k]", and the clipboard copies that
                    // entry's Rate. Each column starts with its own table's rates for both display
                    // and editing.
                    var bindingString = "[" + colIndex + "]";
                    var lookupItems = RatesText.ConvertRatesToRateViewModels(table.Rates, true, false);

                    var rateColumn = new DataGridRateColumn
                    {
                        IsReadOnly = table.IsReadOnly,
                        SelectedValueBinding = new Binding(bindingString),
                        HeaderStyle = Resources["TableColumnHeader"] as Style,
                        ItemsSource = lookupItems,
                        EditingItemsSource = lookupItems,
                        ElementStyle = Resources["RateStyle"] as Style,
                        EditingElementStyle = Resources["RateComboStyle"] as Style,
                        ClipboardContentBinding = new Binding(bindingString + ".Rate"),
                    };
                    var headerBinding = new Binding
                    {
                        Source = spy,
                        Path = new PropertyPath("DataContext.RateTables" + bindingString)
                    };
                    BindingOperations.SetBinding(rateColumn, DataGridColumn.HeaderProperty, headerBinding);
                    columns.Add(rateColumn);
                    ++colIndex;
                }
            }
        }

        /// <summary>
        /// Double-clicking when the first selected cell sits at display position 0 navigates to a
        /// channel. The channel comes from the first element with a row view model as DataContext,
        /// found by walking logical parents up from the element under the mouse.
        /// </summary>
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e != null && e.MouseDevice != null)
            {
                var column = SelectedColumn;
                if (column != null && column.DisplayIndex == 0)
                {
                    var container = e.MouseDevice.DirectlyOver as FrameworkElement;
                    ChannelRatesRowViewModel row = null;
                    while (container != null)
                    {
                        row = container.DataContext as ChannelRatesRowViewModel;
                        if (row != null)
                        {
                            break;
                        }
                        container = container.Parent as FrameworkElement;
                    }
                    if (row != null && row.Channel != null)
                    {
                        var vm = (ChannelRatesRootViewModel)DataContext;
                        if (vm != null)
                        {
                            vm.NavigateTo(row.Channel);
                        }
                    }
                }
            }
        }

        private DataGridColumn SelectedColumn
        {
            get
            {
                if (DataGrid.SelectedCells != null && DataGrid.SelectedCells.Any())
                {
                    return DataGrid.SelectedCells[0].Column;
                }
                return null;
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus on a press makes later key presses route through this view's
            // OnPreviewKeyDown.
            Focus();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            var vm = DataContext as ChannelRatesRootViewModel;
            if (vm != null)
            {
                // The filter sees every key first, even when no setup is loaded.
                FilterControl.OnPreviewKeyDown(vm.Filter, e);
            }
            if (vm != null && vm.Node.Setup != null)
            {
                // Space, Enter and Return start editing in place of the grid's default action for
                // them; Enter and Return inside a cell being edited go to the grid.
                if (e.Key == Key.Space || ((e.Key == Key.Enter || e.Key == Key.Return) && !IsInEditingCell(e.OriginalSource as DependencyObject)))
                {
                    PrepareCellForEditing(vm, true);
                    e.Handled = true;
                }
            }
            base.OnPreviewKeyDown(e);
        }

        private static bool IsInEditingCell(DependencyObject element)
        {
            var cell = element.FindAncestor<DataGridCell>(true);
            return cell != null && cell.IsEditing;
        }

        /// <summary>
        /// Preview events tunnel before the grid handles the press, so the flag is already true
        /// when the click's SelectedCellsChanged runs. If the click leaves the selection unchanged,
        /// the flag stays set until the next change.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            m_isEditable = true;
            base.OnPreviewMouseDown(e);
        }
    }
}
