// A stand-in for Xceed.Wpf.AvalonDock.Themes.Theme (AvalonDock is not served by any registry):
// only the member the project calls.
namespace Xceed.Wpf.AvalonDock.Themes
{
    using System;

    /// <summary>
    /// A docking theme: the resource dictionary that styles the docking controls.
    /// </summary>
    public abstract class Theme
    {
        /// <summary>
        /// Gets the URI of the resource dictionary of the theme.
        /// </summary>
        public abstract Uri GetResourceUri();
    }
}
