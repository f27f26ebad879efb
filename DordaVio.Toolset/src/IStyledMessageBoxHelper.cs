namespace DordaVio.Toolset
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Provides Styled, optimized for WPF Message box.
    /// </summary>
    public interface IStyledMessageBoxHelper
    {
        /// <summary>
        /// Displays a message box with specifics to configure message, title, button, icon and style.
        /// </summary>
        /// <param name="messageText">Message text to display in messaged box body.</param>
        /// <param name="caption">Message box title.</param>
        /// <param name="button"><see cref="MessageBoxButton"/> to display.</param>
        /// <param name="icon"><see cref="MessageBoxImage"/> to display.</param>
        /// <param name="messageBoxStyle">Customized message box style.</param>
        MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle);

        /// <summary>
        /// Displays a message box with specifics to configure the message, title, button, icon and specifies a <see cref="MessageBoxResult"/> that is the default result of the message box.
        /// </summary>
        /// <param name="messageText">Message text to display in messaged box body.</param>
        /// <param name="caption">Message box title.</param>
        /// <param name="button"><see cref="MessageBoxButton"/> to display.</param>
        /// <param name="icon"><see cref="MessageBoxImage"/> to display.</param>
        /// <param name="defaultResult"><see cref="MessageBoxResult"/> that is the default result of the message box.</param>
        MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);

        /// <summary>
        /// Displays a message box with specifics to configure the message, title, button and icon.
        /// </summary>
        /// <param name="messageText">Message text to display in messaged box body.</param>
        /// <param name="caption">Message box title.</param>
        /// <param name="button"><see cref="MessageBoxButton"/> to display.</param>
        /// <param name="icon"><see cref="MessageBoxImage"/> to display.</param>
        MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon);
    }
}
