/*
 * A ComboBox that reaches into its own visual tree for a TextBox: MaxLength is forwarded to that
 * TextBox, and ChildTextBox hands the TextBox out after enabling it. The TextBox exists only once
 * the visual tree is built, so a MaxLength change made before the control loads is deferred to its
 * Loaded event. ChildTextBoxReadOnly is only stored; nothing here reads it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Controls
{
    public class ComboBox2 : ComboBox
    {
        public bool ChildTextBoxReadOnly
        {
            get { return (bool)GetValue(ChildTextBoxReadOnlyProperty); }
            set { SetValue(ChildTextBoxReadOnlyProperty, value); }
        }

        public TextBox ChildTextBox
        {
            get {
                // Each read searches the visual tree again and sets the found TextBox's IsEnabled
                // to true as a side effect.
                TextBox childTextBox = (TextBox)PiVisualTreeHelper.FindObjectWithType(this, DependencyObjectType.FromSystemType(typeof(TextBox)),5);
                childTextBox.IsEnabled = true;
                return childTextBox;
            }
        }
        
        public int MaxLength
        {
            get { return (int)GetValue(MaxLengthProperty); }
            set { SetValue(MaxLengthProperty, value); }
        }
        private static void OnMaxLengthChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is ComboBox combo)
            {
                if (combo.IsLoaded)
                {
                    // The comboBox is loaded and the visual tree has been instantiated.
                    SetTextBoxMaxLength(obj, args);
                }
                else
                {
                    // The comboBox is not yet loaded, therefore the visual tree has not been instantiated yet.
                    // Wait until it's loaded.
                    combo.Loaded += (s, e) =>
                    {
                        // The lambda captures this change's args, so if MaxLength changes twice
                        // before loading, both handlers run in order and the later value is the
                        // one left.
                        SetTextBoxMaxLength(obj, args);
                    };
                }
            }
        }

        private static void SetTextBoxMaxLength(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            TextBox childTextBox = (TextBox)PiVisualTreeHelper.FindObjectWithType(obj, DependencyObjectType.FromSystemType(typeof(TextBox)),5);
            // When no TextBox is found, MaxLength is left unapplied without error.
            childTextBox?.SetValue(TextBox.MaxLengthProperty, args.NewValue);
        }
        // Using a DependencyProperty as the backing store for ChildTextBoxReadOnly.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ChildTextBoxReadOnlyProperty =
            DependencyProperty.Register("ChildTextBoxReadOnly", typeof(bool), typeof(ComboBox2), new PropertyMetadata(default(bool)));

        /// <summary>
        /// The default of 0 never reaches the TextBox, since the callback fires only on changes.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty = DependencyProperty.Register(
            "MaxLength", typeof(int), typeof(ComboBox2), new UIPropertyMetadata(0, OnMaxLengthChanged));
    }
}
