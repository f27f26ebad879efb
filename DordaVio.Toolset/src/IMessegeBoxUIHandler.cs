using System.Windows;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Encapsulates a generic means of displaying message boxes.
    /// </summary>
    public interface IMessegeBoxUIHandler
    {
        /// <summary>
        /// Displays a message box that has a message, title bar caption, button, and icon; and that accepts a default message box result and returns a result.
        /// </summary>
        /// <param name="message">A System.String that specifies the text to display.</param>
        /// <param name="title">A System.String that specifies the title bar caption to display.</param>
        /// <param name="buttons">A System.Windows.MessageBoxButton value that specifies which button or buttons to display.</param>
        /// <param name="image">A System.Windows.MessageBoxImage value that specifies the icon to display.</param>
        void ShowMessage(string message, string title, MessageBoxButton buttons, MessageBoxImage image);
    }
}
