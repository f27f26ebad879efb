/*
 * Chart recorder contract: extends the watch control with the watched channels, a collection of
 * graph view models, the plotted time span and a tiling switch.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Qualefen.Infrastructure;
using Qualefen.UI;
using DordaVio.DataAccess;
using DordaVio.Toolset.Shell.Watch.Service;
using Xceed.Wpf.AvalonDock.Layout;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    interface IChartRecorderViewModel : IWatchControlViewModel, IDisposable
    {
        IWatchChannelCollection WatchChannels { get; }

        ObservableCollection<GraphViewModel> GraphViewModels { get; }

        /// <summary>
        /// Raised when the WatchChannels collection is replaced or changed, so HasChannels can be
        /// read again.
        /// </summary>
        event EventHandler WatchChannelsChanged;

        bool HasChannels { get; }

        /// <summary>
        /// Gets or sets the amount of data being plotted.
        /// </summary>
        /// <value>The DataTimeSpan.</value>
        TimeSpan DataTimeSpan { get; set; }

        bool IsTilingEnabled { get; set; }
    }
}
