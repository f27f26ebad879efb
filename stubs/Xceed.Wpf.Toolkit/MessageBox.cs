// A stand-in for the message box of the Xceed Extended WPF Toolkit (not served by any registry): a plain message
// goes through the framework's own WPF message box; a message box given a style (which may rename its buttons) is
// shown as a small window of its own with the styled button texts.

using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Shows a message to the user and returns the button the user chose.
    /// </summary>
    public class MessageBox : Control
    {
        public static readonly DependencyProperty OkButtonContentProperty =
            DependencyProperty.Register("OkButtonContent", typeof(object), typeof(MessageBox), new PropertyMetadata("OK"));

        public static readonly DependencyProperty YesButtonContentProperty =
            DependencyProperty.Register("YesButtonContent", typeof(object), typeof(MessageBox), new PropertyMetadata("Yes"));

        public static readonly DependencyProperty NoButtonContentProperty =
            DependencyProperty.Register("NoButtonContent", typeof(object), typeof(MessageBox), new PropertyMetadata("No"));

        public static readonly DependencyProperty CancelButtonContentProperty =
            DependencyProperty.Register("CancelButtonContent", typeof(object), typeof(MessageBox), new PropertyMetadata("Cancel"));

        public object OkButtonContent
        {
            get { return GetValue(OkButtonContentProperty); }
            set { SetValue(OkButtonContentProperty, value); }
        }

        public object YesButtonContent
        {
            get { return GetValue(YesButtonContentProperty); }
            set { SetValue(YesButtonContentProperty, value); }
        }

        public object NoButtonContent
        {
            get { return GetValue(NoButtonContentProperty); }
            set { SetValue(NoButtonContentProperty, value); }
        }

        public object CancelButtonContent
        {
            get { return GetValue(CancelButtonContentProperty); }
            set { SetValue(CancelButtonContentProperty, value); }
        }

        /// <summary>
        /// Shows a message box owned by <paramref name="owner"/>.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(owner, messageText, caption, button, icon, MessageBoxResult.None);
        }

        /// <summary>
        /// Shows a message box owned by the window with the handle <paramref name="ownerWindowHandle"/> (a window of
        /// another application domain, which is known there by its handle only).
        /// </summary>
        public static MessageBoxResult Show(System.IntPtr ownerWindowHandle, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            var owner = ownerWindowHandle != System.IntPtr.Zero
                ? System.Windows.Interop.HwndSource.FromHwnd(ownerWindowHandle)?.RootVisual as Window
                : null;
            return Show(owner, messageText, caption, button, icon);
        }

        /// <summary>
        /// Shows a message box owned by <paramref name="owner"/> whose default button is <paramref name="defaultResult"/>.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return owner != null
                ? System.Windows.MessageBox.Show(owner, messageText, caption, button, icon, defaultResult)
                : System.Windows.MessageBox.Show(messageText, caption, button, icon, defaultResult);
        }

        /// <summary>
        /// Shows a message box owned by <paramref name="owner"/> whose button texts come from <paramref name="messageBoxStyle"/>.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle)
        {
            if (messageBoxStyle == null)
            {
                return Show(owner, messageText, caption, button, icon);
            }

            var styled = new MessageBox { Style = messageBoxStyle };
            var result = MessageBoxResult.None;
            var window = new Window
            {
                Title = caption,
                Owner = owner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

            void AddButton(object content, MessageBoxResult buttonResult, bool isDefault, bool isCancel)
            {
                var b = new Button { Content = content, MinWidth = 75, Margin = new Thickness(4), IsDefault = isDefault, IsCancel = isCancel };
                b.Click += (sender, e) =>
                {
                    result = buttonResult;
                    window.Close();
                };
                buttons.Children.Add(b);
            }

            switch (button)
            {
                case MessageBoxButton.OK:
                    AddButton(styled.OkButtonContent, MessageBoxResult.OK, true, true);
                    break;
                case MessageBoxButton.OKCancel:
                    AddButton(styled.OkButtonContent, MessageBoxResult.OK, true, false);
                    AddButton(styled.CancelButtonContent, MessageBoxResult.Cancel, false, true);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton(styled.YesButtonContent, MessageBoxResult.Yes, true, false);
                    AddButton(styled.NoButtonContent, MessageBoxResult.No, false, false);
                    break;
                default:
                    AddButton(styled.YesButtonContent, MessageBoxResult.Yes, true, false);
                    AddButton(styled.NoButtonContent, MessageBoxResult.No, false, false);
                    AddButton(styled.CancelButtonContent, MessageBoxResult.Cancel, false, true);
                    break;
            }

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = messageText, TextWrapping = TextWrapping.Wrap, MaxWidth = 480, Margin = new Thickness(4, 4, 4, 12) });
            panel.Children.Add(buttons);
            window.Content = panel;
            window.ShowDialog();

            // Closing the window without a button answers as the cancel button (or OK when there is none).
            if (result == MessageBoxResult.None)
            {
                result = button == MessageBoxButton.OK ? MessageBoxResult.OK
                    : button == MessageBoxButton.YesNo ? MessageBoxResult.No
                    : MessageBoxResult.Cancel;
            }

            return result;
        }
    }
}
