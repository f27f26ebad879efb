/*
 * Extends the combo-box column with a second items list, used only by the editors it generates,
 * and commits a chosen rate to every selected rate cell at once. Each editing combo takes the
 * editing list when one was set on the column. Its drop-down close and selection change both lead
 * to CommitComboBoxEdit. That method marks the root view model PerformingEdit while it reuses the
 * one editor to write through each selected cell's bindings, and it groups writes to several cells
 * in a transaction.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    /// <summary>
    /// Provides support for editing in DataGrid columns, when an ItemSource is available.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class DataGridRateColumn : DataGridComboBoxColumn
    {
        /// <summary>
        /// Identifies the EditingItemsSource dependency property.
        /// </summary>
        public static readonly DependencyProperty EditingItemsSourceProperty =
            DependencyProperty.Register("EditingItemsSource", typeof(IEnumerable), typeof(DataGridRateColumn),
                new FrameworkPropertyMetadata(OnEditingItemsSourceChanged));

        /// <summary>
        /// The name of the EditingItemsSource property, for notifying we have updated the editing items source.
        /// </summary>
        private const string s_editingItemsSourcePropertyName = "EditingItemsSource";

        /// <summary>
        /// Forwards to the virtual instance method and ignores owners that are not
        /// DataGridRateColumn.
        /// </summary>
        private static void OnEditingItemsSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var d = o as DataGridRateColumn;
            if (d != null)
            {
                d.OnEditingItemsSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable);
            }
        }

        /// <summary>
        /// Gets or sets the editing items source.
        /// </summary>
        public IEnumerable EditingItemsSource
        {
            get { return (IEnumerable)GetValue(EditingItemsSourceProperty); }
            set { SetValue(EditingItemsSourceProperty, value); }
        }

        /// <summary>
        /// Occurs when the editing items source changes.
        /// </summary>
        public event EventHandler EditingItemsSourceChanged;

        /// <summary>
        /// Invokes the EditingItemsSourceChanged event.
        /// </summary>
        /// <param name="oldEnumerable">The old value.</param>
        /// <param name="newEnumerable">The new value.</param>
        protected virtual void OnEditingItemsSourceChanged(IEnumerable oldEnumerable, IEnumerable newEnumerable)
        {
            if (EditingItemsSourceChanged != null)
            {
                EditingItemsSourceChanged(this, EventArgs.Empty);
            }
            // NotifyPropertyChanged is DataGridColumn's way of telling the owning grid and its
            // cells that a column property changed.
            NotifyPropertyChanged(s_editingItemsSourcePropertyName);
        }

        protected override System.Windows.FrameworkElement GenerateEditingElement(System.Windows.Controls.DataGridCell cell, object dataItem)
        {
            var comboBox = (ComboBox)base.GenerateEditingElement(cell, dataItem);
            // BaseValueSource.Default means EditingItemsSource was never set on the column. In
            // that case the editor keeps the ItemsSource from the base column; otherwise the
            // editing list replaces it.
            if (DependencyPropertyHelper.GetValueSource(this, EditingItemsSourceProperty).BaseValueSource == BaseValueSource.Default)
            {
                comboBox.ClearValue(EditingItemsSourceProperty);
            }
            else
            {
                comboBox.SetValue(ItemsControl.ItemsSourceProperty, GetValue(EditingItemsSourceProperty));
            }
            // Each generated editor gets these handlers, so a choice commits as soon as the
            // drop-down closes or the selection changes.
            comboBox.DropDownClosed += comboBox_DropDownClosed;
            comboBox.SelectionChanged += comboBox_SelectionChanged;
            return comboBox;
        }

        void comboBox_DropDownClosed(object sender, EventArgs e)
        {
            ComboBoxContentChanged((ComboBox)sender);
        }

        void comboBox_SelectionChanged(object sender, EventArgs e)
        {
             ComboBoxContentChanged((ComboBox)sender);
        }

        private void ComboBoxContentChanged(ComboBox comboBox)
        {
            var vm = DataGridOwner.DataContext as ChannelRatesRootViewModel;
            // CommitComboBoxEdit sets SelectedItem on this same combo, which raises
            // SelectionChanged again. PerformingEdit stops those writes from committing a second
            // time. Undo or redo, and a combo with no row, are skipped as well.
            if (vm != null && !vm.PerformingEdit && !vm.Node.Setup.IsPerformingUndoOrRedo && comboBox.DataContext != null)
            {
                var rate = (RateViewModel)comboBox.SelectedValue;
                if (rate != null)
                {
                    CommitComboBoxEdit(comboBox, rate);
                }
            }
        }

        /// <summary>
        /// Returns true for any combo editor under a root view model, so the grid treats the edit
        /// as committed. Values are written here only when the drop-down is open and SelectedValue
        /// is a different object from SelectedItem. A non-combo editor, or another DataContext,
        /// gives false.
        /// </summary>
        protected override bool CommitCellEdit(System.Windows.FrameworkElement editingElement)
        {
            var handled = false;
            var vm = DataGridOwner.DataContext as ChannelRatesRootViewModel;
            if (vm != null)
            {
                var comboBox = editingElement as ComboBox;
                if (comboBox != null)
                {
                    handled = true;
                    if (comboBox.IsDropDownOpen && comboBox.SelectedValue != comboBox.SelectedItem)
                    {
                        var rate = (RateViewModel)comboBox.SelectedValue;
                        if (rate != null)
                        {
                            handled = CommitComboBoxEdit(comboBox, rate);
                        }
                    }
                }
            }

            return handled;

        }

        /// <summary>
        /// Writes value to every selected cell in any rate column, not just this one. The combo's
        /// DataContext points at each cell's row in turn and is bound with that cell's column
        /// bindings. Two or more cells are wrapped in StartTransaction and StopTransaction. The
        /// result comes from base.CommitCellEdit, and by then the combo points at the last cell's
        /// row.
        /// </summary>
        protected bool CommitComboBoxEdit(ComboBox comboBox, RateViewModel value)
        {
            var handled = false;
            if (comboBox != null && value != null)
            {
                var vm = DataGridOwner.DataContext as ChannelRatesRootViewModel;
                if (vm != null)
                {
                    vm.PerformingEdit = true;
                    var selections = DataGridOwner.SelectedCells;
                    if (selections.Count > 1)
                    {
                        vm.StartTransaction();
                    }
                    foreach (var cell in selections)
                    {
                        var col = cell.Column as DataGridRateColumn;
                        if (col != null)
                        {
                            comboBox.DataContext = cell.Item;
                            UpdateSourceProperty(value, comboBox, Selector.SelectedValueProperty, col.SelectedValueBinding);
                            UpdateSourceProperty(value, comboBox, Selector.SelectedItemProperty, col.SelectedItemBinding);
                        }
                    }

                    handled = base.CommitCellEdit(comboBox);
                    if (selections.Count > 1)
                    {
                        vm.StopTransaction();
                    }
                    vm.PerformingEdit = false;
                }
            }
            return handled;
        }

        private static void UpdateSourceProperty(RateViewModel value, ComboBox comboBox, DependencyProperty dependencyProperty, BindingBase binding)
        {
            // A null binding is skipped; the columns the view builds set only
            // SelectedValueBinding. Otherwise the combo is rebound to the current row and given
            // value, and UpdateSource pushes the property's current value into that row.
            if (binding != null)
            {
                BindingOperations.SetBinding(comboBox, dependencyProperty, binding);
                comboBox.SelectedItem = value;
                var selectedValueBinding = comboBox.GetBindingExpression(dependencyProperty);
                if (selectedValueBinding != null)
                {
                    selectedValueBinding.UpdateSource();
                }
            }
        }
    }
}
