/*
 * Lets DataGrid columns receive the grid's DataContext: Initialize registers DataContext on
 * DataGridColumn and gives DataGrid a change callback that copies each new value onto every
 * column.
 */
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Controls
{
    public static class DataGridColumnDataContextHelper
    {
        public static void Initialize()
        {
            FrameworkElement.DataContextProperty.AddOwner(typeof(DataGridColumn));
            // OverrideMetadata accepts one override per type, so a second call to Initialize
            // throws.
            FrameworkElement.DataContextProperty.OverrideMetadata(typeof(DataGrid),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, OnDataContextChanged));
        }
        private static void OnDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGrid dataGrid = d as DataGrid;
            if (dataGrid != null)
            {
                foreach (var c in dataGrid.Columns)
                {
                    c.SetValue(FrameworkElement.DataContextProperty, e.NewValue);
                }
            }
        }
    }
}
