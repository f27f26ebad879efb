/*
 * Data grid for setups that orders its columns from an ISetupsColumnOptions instance. Assigning
 * ColumnOptions moves the SelectedColumnsChanged subscription from the old instance to the new one
 * and reorders at once, and each later change event reorders again. Grid columns are matched to
 * option entries through the SetupsDataGridColumnTag attached property. Rows are SetupsDataGridRow
 * containers that are disposed when the grid clears them.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Automation.Peers;
    using System.Windows.Media;
    using DordaVio.Toolset.Controls;
    using DordaVio.Toolset.Shell.Properties;

    /// <inheritdoc />
    internal sealed class SetupsDataGrid : FilteringDataGrid
    {
        /// <summary>
        /// Dependency property for <see cref="ColumnOptions"/>.
        /// </summary>
        public static DependencyProperty ColumnOptionsProperty = DependencyProperty.Register("ColumnOptions", typeof(ISetupsColumnOptions), typeof(SetupsDataGrid), new UIPropertyMetadata(null, ColumnOptions_PropertyChanged));

        /// <summary>
        /// Gets or sets an instance of the column options.
        /// </summary>
        public ISetupsColumnOptions ColumnOptions
        {
            get => (ISetupsColumnOptions)GetValue(ColumnOptionsProperty);
            set => SetValue(ColumnOptionsProperty, value);
        }

        private static void ColumnOptions_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SetupsDataGrid control = (SetupsDataGrid)d;

            // Unsubscribing the replaced instance stops it from reordering this grid after it has
            // been swapped out.
            if (e.OldValue is ISetupsColumnOptions oldOptions)
            {
                oldOptions.SelectedColumnsChanged -= control.ColumnOptions_SelectedColumnsChange;
            }

            if (e.NewValue is ISetupsColumnOptions newOptions)
            {
                newOptions.SelectedColumnsChanged += control.ColumnOptions_SelectedColumnsChange;
            }

            control.UpdateColumnOrder();
        }

        private void ColumnOptions_SelectedColumnsChange(object sender, EventArgs args)
        {
            UpdateColumnOrder();
        }

        private void UpdateColumnOrder()
        {
            if (ColumnOptions != null)
            {
                // The target order is the fixed columns followed by the selected columns, and each
                // column's position in this list becomes its DisplayIndex.
                var columns = SetupsColumnOptions.FixedColumns.Concat(ColumnOptions.SelectedColumns).ToList();

                // WPF rejects a DisplayIndex outside 0 to Count - 1, so positions are clamped.
                // With five grid columns, position 6 becomes 4.
                int maxValidDisplayIndex = Columns.Count - 1;

                for (var i = 0; i < columns.Count; i++)
                {
                    var orderedColumn = columns[i];

                    // No grid column with this tag gives null, and that entry is skipped.
                    // SingleOrDefault throws if two grid columns share the tag.
                    DataGridColumn column = Columns.SingleOrDefault(x => SetupsDataGridColumnTag.GetTag(x) == orderedColumn);

                    if (column != null)
                    {
                        // Setting one DisplayIndex shifts the others, so walking the list in order
                        // lets later assignments settle the final sequence. Columns that are not
                        // listed are left where they fall, and this method does not hide them.
                        column.DisplayIndex = i <= maxValidDisplayIndex ? i : maxValidDisplayIndex;
                    }
                }
            }
        }

        /// <inheritdoc />
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            DataGridAutomationPeer peer = null;

            // When the setting is off, this returns null, so no automation peer is exposed for the
            // grid.
            if (Settings.Default.AllowAutomation)
            {
                peer = new DataGridAutomationPeer(this);
            }

            return peer;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new SetupsDataGridRow(this);
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            // The base class clears the container first, and then the row is disposed.
            base.ClearContainerForItemOverride(element, item);

            if (element is SetupsDataGridRow container)
            {
                container.Dispose();
            }
        }

        protected override void OnContextMenuOpening(System.Windows.Controls.ContextMenuEventArgs e)
        {
            var isSetupSelected = false;

            // Only in grouping mode is the row under the pointer looked up. If that row reports a
            // selected setup, the event is not passed to the base handler.
            if (IsGrouping)
            {
                isSetupSelected = FindParent<SetupsDataGridRow>(e.OriginalSource as UIElement)?.IsSetupSelected ?? false;
            }

            if (!isSetupSelected)
            {
                base.OnContextMenuOpening(e);
            }
        }

        /// <summary>
        /// Walks up the visual tree, starting with the child itself, until a T is found. It returns
        /// null for a null start or when the root is reached without a match.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            T parent = child as T;

            while (child != null && parent == null)
            {
                child = VisualTreeHelper.GetParent(child);
                parent = child as T;
            }

            return parent;
        }
    }
}
