using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// The page shown for a view model that has no view registered: a message saying so.
    /// </summary>
    internal sealed class DefaultSetupPage : ContentControl
    {
        public DefaultSetupPage(string message)
        {
            Content = new TextBlock
            {
                Text = message,
                Margin = new Thickness(12),
                TextWrapping = TextWrapping.Wrap,
            };
        }
    }
}
