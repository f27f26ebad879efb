/*
 * Same pattern as the list box variant, for ListView: Filter is forwarded to the template part
 * PART_filterControl when the template is applied and whenever it changes afterwards. Keys go to
 * FilterControl before ListView handles them, and clicks move focus to the view. Unlike the list
 * box variant it has no watermark and does not scroll the selection into view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DordaVio.Toolset.Controls
{
    public class FilteringListView : ListView
    {
        #region Filter

        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register
        (
            "Filter",
            typeof(NameFilter),
            typeof(FilteringListView),
            new UIPropertyMetadata(null, Filter_PropertyChanged)
        );

        #endregion

        static FilteringListView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FilteringListView),
                new FrameworkPropertyMetadata(typeof(FilteringListView)));
        }

        public NameFilter Filter
        {
            get { return (NameFilter)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }

        private FilterControl m_partFilterControl;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Without this part the field stays null, so Filter changes are only kept on the
            // property itself.
            m_partFilterControl = (FilterControl)Template.FindName("PART_filterControl", this);

            if (m_partFilterControl != null)
            {
                m_partFilterControl.Filter = Filter;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            FilterControl.OnPreviewKeyDown(Filter, e);

            base.OnPreviewKeyDown(e);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();  //-- So that clicking the mouse also puts the input focus onto the listView, which has useful side-effects.
        }

        private static void Filter_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            NameFilter newFilter = args.NewValue as NameFilter;

            FilteringListView targetObject = obj as FilteringListView;

            if (targetObject != null && targetObject.m_partFilterControl != null)
            {
                targetObject.m_partFilterControl.Filter = newFilter;
            }
        }
    }
}
