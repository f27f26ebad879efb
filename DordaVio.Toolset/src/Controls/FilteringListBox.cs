/*
 * Extends ListBox so a NameFilter can be handed to a FilterControl found in the template as
 * PART_filterControl. The filter reaches that part on two paths: OnApplyTemplate copies the
 * current Filter once the template exists, and the change callback forwards later values, so
 * template and property may be set in either order. Keys reach FilterControl before the list's own
 * handling, clicks pull focus onto the list, and a single selection is scrolled into view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DordaVio.Toolset.Controls
{
    using Properties;

    public class FilteringListBox : ListBox
    {
        #region Filter

        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register
        (
            "Filter",
            typeof(NameFilter),
            typeof(FilteringListBox),
            new UIPropertyMetadata(null, Filter_PropertyChanged)
        );

        #endregion

        static FilteringListBox()
        {
            // The default watermark text comes from the project resources.
            FilterWatermarkProperty = DependencyProperty.Register("FilterWatermark",
                typeof(string),
                typeof(FilteringListBox),
                new FrameworkPropertyMetadata(Properties.Resources.DefaultFilterWatermark));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(FilteringListBox),
                new FrameworkPropertyMetadata(typeof(FilteringListBox)));
        }

        public NameFilter Filter
        {
            get { return (NameFilter)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }

        private static void Filter_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            NameFilter newFilter = args.NewValue as NameFilter;

            FilteringListBox targetObject = obj as FilteringListBox;

            // The callback can run before OnApplyTemplate has found the part; then nothing is
            // forwarded and OnApplyTemplate picks the value up later.
            if (targetObject != null && targetObject.m_partFilterControl != null)
            {
                targetObject.m_partFilterControl.Filter = newFilter;
            }
        }

        public static readonly DependencyProperty FilterWatermarkProperty;

        public string FilterWatermark
        {
            get { return (string)GetValue(FilterWatermarkProperty); }
            set { SetValue(FilterWatermarkProperty, value); }
        }

        private FilterControl m_partFilterControl;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // A missing element gives null and is skipped, but an element of that name that is not
            // a FilterControl makes the cast throw.
            m_partFilterControl = (FilterControl)Template.FindName("PART_filterControl", this);

            if (m_partFilterControl != null)
            {
                m_partFilterControl.Filter = Filter;
            }

        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // FilterControl sees the key before ListBox's own keyboard handling runs.
            FilterControl.OnPreviewKeyDown(Filter, e);

            base.OnPreviewKeyDown(e);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();  //-- So that clicking the mouse also puts the input focus onto the listbox, which has useful side effects.
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            // Only care if the item selected is a single selection/
            if (SelectedItems.Count == 1)
            {
                ScrollIntoView(SelectedItems[0]);
            }
        }
    }
}
