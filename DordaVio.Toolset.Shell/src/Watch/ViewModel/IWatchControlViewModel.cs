using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DordaVio.Toolset.Shell.Watch.Config;
using DordaVio.Toolset.Shell.Watch.Service;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    /// <summary>
    /// View-model for one control on a watch page. It owns disposable resources, so whoever removes
    /// it from its page should dispose it.
    /// </summary>
    internal interface IWatchControlViewModel: IDisposable
    {
        bool IsVisible { get; set; }
        WatchSectionContext Context { get; }
        IWatchPageViewModel Page { get; }
        string Name { get; set; }
        /// <summary>
        /// Raised when Name changes, so views bound to the name can refresh.
        /// </summary>
        event EventHandler NameChanged;
        string ControlShortName { get; }
        
        /// <summary>
        /// History control instance isn't needed, but it should have a name
        /// built by a certain formula, which this String property basically 
        /// communicates to such places in the framework that perform calls
        /// on AvalonDock elements
        /// </summary>
        string TabName { get; }

        /// <summary>
        /// By calling this before calling CreateControl() one should be able
        /// to create a unique control by passing a particular ContentId to the
        /// CreateControl method
        /// </summary>
        string ContentId { get; }

        /// <summary>
        /// Indicates if this instance is currently selected in it's parent UI/WatchControlsViewModel
        /// </summary>
        bool IsSelected { get; set; }
        System.Windows.Media.FontFamily FontFamily { get; set; }
        string FontColor { get; set; }
        double FontSize { get; set; }
        FontStyle FontStyle { get; set; }
        FontWeight FontWeight { get; set; }
        /// <summary>
        /// Raised when any of the font properties above changes, so one handler can restyle the
        /// control.
        /// </summary>
        event EventHandler FontChanged;
        /// <summary>
        /// Builds the WPF control shown in the page; ContentId should be read first when that
        /// control must be unique.
        /// </summary>
        Control CreateControl();
        Control CreateSettingsControl();
        /// <summary>
        /// Produces the config snapshot that Save and page layout persistence rely on.
        /// </summary>
        WatchControlConfig CreateConfig();
        void Save();
    }
}
