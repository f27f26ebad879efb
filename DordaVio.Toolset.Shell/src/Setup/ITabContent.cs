using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A view model that is part of the bottom tabs of the sliding tabs.
    /// </summary>
    public interface ITabContent
    {
        /// <summary>
        /// A UI element that will be rendered when the view is selected.
        /// </summary>
        FrameworkElement TabContentView { get; }
    }
}
