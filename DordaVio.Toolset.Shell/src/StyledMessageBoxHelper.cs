namespace DordaVio.Toolset.Shell
{
    using System.Windows;

    /// <summary>
    /// Shows the application's message boxes (the toolkit's message box, which a style may give other button
    /// texts).
    /// </summary>
    internal sealed class StyledMessageBoxHelper : IStyledMessageBoxHelper
    {
        private StyledMessageBoxHelper()
        {
        }

        public static StyledMessageBoxHelper Instance { get; } = new StyledMessageBoxHelper();

        public MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle)
        {
            return Xceed.Wpf.Toolkit.MessageBox.Show(owner, messageText, caption, button, icon, messageBoxStyle);
        }

        public MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return Xceed.Wpf.Toolkit.MessageBox.Show(owner, messageText, caption, button, icon, defaultResult);
        }

        public MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Xceed.Wpf.Toolkit.MessageBox.Show(owner, messageText, caption, button, icon);
        }
    }
}
