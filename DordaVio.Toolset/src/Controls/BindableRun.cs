/*
 * A Run whose text can be bound: each new BoundText value is copied into Text by the change
 * callback.
 */
using System.Windows;
using System.Windows.Documents;

namespace DordaVio.Toolset.Controls
{
    public class BindableRun : Run
    {
        public static readonly DependencyProperty BoundTextProperty =
        DependencyProperty.Register("BoundText", typeof(string), typeof(BindableRun),
        new PropertyMetadata(OnBoundTextChanged));

        public string BoundText
        {
            get { return (string)GetValue(BoundTextProperty); }
            set { SetValue(BoundTextProperty, value); }
        }

        /// <summary>
        /// Copies one way only; later direct edits to Text do not update BoundText.
        /// </summary>
        private static void OnBoundTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Run)d).Text = (string)e.NewValue;
        }
    }
}
