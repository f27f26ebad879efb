using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DordaVio.Toolset.Controls
{
    /// <summary>
    /// A text box in which the user types the text of a <see cref="NameFilter"/>.
    /// </summary>
    public class FilterControl : TextBox
    {
        public static readonly DependencyProperty FilterProperty =
            DependencyProperty.Register("Filter", typeof(NameFilter), typeof(FilterControl),
                new FrameworkPropertyMetadata(null, OnFilterChanged));

        public NameFilter Filter
        {
            get { return (NameFilter)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }

        /// <summary>
        /// Handles a key pressed where a filter applies: Escape clears a filter that has text.
        /// </summary>
        public static void OnPreviewKeyDown(NameFilter filter, KeyEventArgs e)
        {
            if (filter != null && e != null && e.Key == Key.Escape && !string.IsNullOrEmpty(filter.Filter))
            {
                filter.Filter = string.Empty;
                e.Handled = true;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (Filter != null)
            {
                Filter.Filter = Text;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            OnPreviewKeyDown(Filter, e);
            base.OnPreviewKeyDown(e);
        }

        private static void OnFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (FilterControl)d;
            if (e.OldValue is NameFilter oldFilter)
            {
                oldFilter.FilterChanged -= control.Filter_FilterChanged;
            }
            if (e.NewValue is NameFilter newFilter)
            {
                newFilter.FilterChanged += control.Filter_FilterChanged;
                control.Text = newFilter.Filter;
            }
        }

        private void Filter_FilterChanged(object sender, System.EventArgs e)
        {
            string text = ((NameFilter)sender).Filter;
            if (Text != text)
            {
                Text = text;
            }
        }
    }
}
