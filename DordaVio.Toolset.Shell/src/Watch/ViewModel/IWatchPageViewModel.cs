/*
 * Contract for a watch page that groups watch controls inside an AvalonDock layout. Callers add
 * and remove controls through AddWatchControl and RemoveWatchControl, ask for a control's settings
 * with ShowSettings, and store the arrangement with UpdateAndSaveLayout. The page also exposes its
 * DockingManager, layout root and edit-mode flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Qualefen.UI;
using DordaVio.Toolset.Shell.Watch.Service;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using DordaVio.Toolset.Shell.Watch.Config;


namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    internal interface IWatchPageViewModel : IDisposable
    {
        bool IsVisible { get; set; }
        /// <summary>
        /// Links the page back to the section that owns it and to that section's context.
        /// </summary>
        WatchSectionViewModel WatchSectionViewModel { get; }
        WatchSectionContext WatchSectionContext { get; }
        string Name { get; set; }
        bool IsInEditMode { get; set; }
        bool IsSelected { get; }

        IEnumerable<IWatchControlViewModel> WatchControls { get; }
        bool HasWatchControls { get; }

        Control SettingsControl { get; }
        /// <summary>
        /// Obsolete: just use binding to SettingsControl is null.
        /// </summary>
        bool SettingsPanelIsVisible { get; set; }
        DockingManager DockingManager { get; set; }
        LayoutRoot ConfigurationLayout { get; }
        /// <summary>
        /// Read-only flag; the interface does not state what the chart recorder limit is.
        /// </summary>
        bool ChartRecorderLimitReached { get; }
        void UpdateAndSaveLayout();
        void AddWatchControl(IWatchControlViewModel control);
        void ShowSettings(IWatchControlViewModel watchControlViewModel);
        void RemoveWatchControl(IWatchControlViewModel control);
    }
}
