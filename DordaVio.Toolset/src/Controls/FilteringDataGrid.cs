using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DordaVio.Toolset.Controls
{
    /// <summary>
    /// A data grid whose filter (typed as the user presses keys on it) is shown in the filter part of its template,
    /// as the filtering list box and list view do.
    /// </summary>
    public class FilteringDataGrid : DataGrid
    {
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register
        (
            "Filter",
            typeof(NameFilter),
            typeof(FilteringDataGrid),
            new UIPropertyMetadata(null, Filter_PropertyChanged)
        );

        private FilterControl m_partFilterControl;

        public NameFilter Filter
        {
            get { return (NameFilter)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            m_partFilterControl = Template?.FindName("PART_filterControl", this) as FilterControl;
            if (m_partFilterControl != null)
            {
                m_partFilterControl.Filter = Filter;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The filter sees key presses before the grid's own navigation does.
            FilterControl.OnPreviewKeyDown(Filter, e);

            base.OnPreviewKeyDown(e);
        }

        private static void Filter_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var grid = obj as FilteringDataGrid;
            if (grid?.m_partFilterControl != null)
            {
                grid.m_partFilterControl.Filter = args.NewValue as NameFilter;
            }
        }
    }
}
