using System;
using Xceed.Wpf.AvalonDock.Themes;

namespace DordaVio.Toolset.Themes
{
    /// <summary>
    /// Encapsulates the theme to be applied to the Xceed AvalonDock controls
    /// </summary>
    public class AvalonDockTheme : Theme
    {
        /// <summary>
        /// Gets the URI of the theme
        /// </summary>
        /// <returns></returns>
        public override Uri GetResourceUri()
        {
            // Relative pack URI into this assembly's resources, so AvalonDock.xaml must keep this
            // path.
            return new Uri("/DordaVio.Toolset;component/Styles/AvalonDock.xaml", UriKind.Relative);
        }
    }
}
