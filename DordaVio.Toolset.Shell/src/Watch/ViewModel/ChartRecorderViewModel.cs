/*
 * Maintains a chart-recorder watch control that pairs each watch channel with a GraphViewModel and
 * keeps the two collections in step. Channels come either from a saved config, whose graphs are
 * built directly with their display settings, or from later additions to WatchChannels, which the
 * CollectionChanged handler turns into new or removed graphs. DataTimeSpan drives both
 * ChartPlotWidth and the span of every graph. Channel changes are reported later through the
 * current dispatcher, so a burst of edits produces one HasChannels and WatchChannelsChanged
 * notification. Dispose tears down graphs and channels and silences any notification still queued.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.Shell.Watch.Config;
using DordaVio.Toolset.Shell.Watch.Controls;
using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.Shell.Watch.View;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    internal sealed class ChartRecorderViewModel : WatchControlViewModel, IChartRecorderViewModel
    {
        #region _Fields_

        private static readonly System.ComponentModel.PropertyChangedEventArgs s_dataTimeSpanPropertyChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("DataTimeSpan");
        private static readonly System.ComponentModel.PropertyChangedEventArgs s_chartPlotWidthPropertyChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("ChartPlotWidth");
        private static readonly System.ComponentModel.PropertyChangedEventArgs s_isTilingEnabledPropertyChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("IsTilingEnabled");

        /// <summary>
        /// Owned by this instance: created in either constructor, then disposed and set to null by
        /// UnhookWatchChannels.
        /// </summary>
        private WatchChannelCollection m_watchChannels;
        private ObservableCollection<GraphViewModel> m_graphViewModels = new ObservableCollection<GraphViewModel>();
        /// <summary>
        /// True while a deferred channel-change notification is queued, so further changes before
        /// it runs queue no second one.
        /// </summary>
        private bool m_updatingWatchChannels;
        private TimeSpan m_dataTimeSpan = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Extra span added to DataTimeSpan when computing ChartPlotWidth; both constructors set it
        /// to two seconds.
        /// </summary>
        private readonly TimeSpan m_dataTimeSpanPadding;
        /// <summary>
        /// Width in milliseconds of span, DataTimeSpan plus padding; the default 120 s gives 120000
        /// + 2000 = 122000.
        /// </summary>
        private int m_chartPlotWidth;
        private bool m_isTilingEnabled;
        /// <summary>
        /// Checked by the queued dispatcher callback so a notification scheduled before Dispose
        /// does nothing afterwards.
        /// </summary>
        private bool m_isDisposed;
        private static TimeSpan s_twoSecondTimeSpan = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Same value handed to every GraphViewModel this class creates.
        /// </summary>
        private const int s_watchChannelRate = 10;

        #endregion Fields

        #region _Ctors_

        public ChartRecorderViewModel(WatchSectionContext context, IWatchPageViewModel page)
            : base(context, page)
        {
            m_watchChannels = new WatchChannelCollection(context);
            // Attached straight away, so every channel added later gets its graph through
            // m_watchChannels_CollectionChanged.
            HookupWatchChannels();
            m_dataTimeSpanPadding = s_twoSecondTimeSpan;
            m_chartPlotWidth = (int)(m_dataTimeSpan.TotalMilliseconds + m_dataTimeSpanPadding.TotalMilliseconds);
            m_isTilingEnabled = true;
        }

        internal ChartRecorderViewModel(WatchSectionContext context, IWatchPageViewModel page, ChartRecorderConfig config)
            : base(context, page, config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // Config channels are added before HookupWatchChannels runs, so the handler does not
            // fire for them; their graphs are built here instead, carrying the saved display
            // settings.
            m_watchChannels = new WatchChannelCollection(context);
            m_dataTimeSpan = TimeSpan.FromSeconds(config.DataTimeSpan);
            m_isTilingEnabled = config.IsTilingEnabled;
            foreach (ChartRecorderChannelConfig channelConfig in config.Channels)
            {
                WatchChannel configuredChannel = new WatchChannel
                {
                    ChannelName = channelConfig.Name,
                    BitFields = context.GetChannelBitFields(channelConfig.Name)
                };
                m_watchChannels.Add(configuredChannel);
                // A colour string that ColorConverter cannot parse throws and aborts construction.
                m_graphViewModels.Add(new GraphViewModel(configuredChannel, s_watchChannelRate)
                {
                    OverrideDisplaySettings = channelConfig.OverrideDisplayProperties,
                    AutoScale = channelConfig.AutoScale,
                    SettingsMax = channelConfig.Maximum,
                    SettingsMin = channelConfig.Minimum,
                    SelectedColor = (Color)ColorConverter.ConvertFromString(channelConfig.Color),
                    DataTimeSpan = m_dataTimeSpan
                });
            }

            m_dataTimeSpanPadding = s_twoSecondTimeSpan;
            m_chartPlotWidth = (int)m_dataTimeSpan.TotalMilliseconds + (int)m_dataTimeSpanPadding.TotalMilliseconds;
            HookupWatchChannels();
        }

        #endregion Ctors

        #region _Properties_

        /// <summary>
        /// Visibility is stored on the channel collection, not on this view model.
        /// </summary>
        public override bool IsVisible
        {
            get 
            {
                return WatchChannels.IsVisible; 
            }
            set 
            {
                WatchChannels.IsVisible = value;
            }
        }

        #endregion _Properties_

        #region _Methods_

        /// <summary>
        /// Graphs are disposed before the collection is cleared, UnhookWatchChannels then detaches
        /// the handler and disposes the channel collection, and m_isDisposed is set last so any
        /// queued notification becomes a no-op.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (GraphViewModel graphViewModel in m_graphViewModels)
                {
                    graphViewModel.Dispose();
                }

                m_graphViewModels.Clear();
                UnhookWatchChannels();
                m_isDisposed = true;
            }

            base.Dispose(disposing);
        }

        private void HookupWatchChannels()
        {
            m_watchChannels.CollectionChanged += m_watchChannels_CollectionChanged;
        }

        private void UnhookWatchChannels()
        {
            if (m_watchChannels != null)
            {
                m_watchChannels.CollectionChanged -= m_watchChannels_CollectionChanged;
                m_watchChannels.Dispose();
                m_watchChannels = null;
            }
        }

        private void m_watchChannels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Move and Reset change no graphs and raise no notification; Replace falls through
            // both branches below but still schedules a notification.
            if (e.Action != NotifyCollectionChangedAction.Move && e.Action != NotifyCollectionChangedAction.Reset)
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (WatchChannel item in e.NewItems)
                    {
                        m_graphViewModels.Add(new GraphViewModel(item, s_watchChannelRate) { DataTimeSpan = m_dataTimeSpan });
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (WatchChannel item in e.OldItems)
                    {
                        // Walks backwards so RemoveAt does not skip the next element, and removes
                        // every graph whose ChannelName matches, not only the first.
                        for (int i = m_graphViewModels.Count - 1; i >= 0; i--)
                        {
                            GraphViewModel graphViewModel = m_graphViewModels[i];
                            if (graphViewModel.ChannelName == item.ChannelName)
                            {
                                m_graphViewModels.RemoveAt(i);
                                // Each removed graph is disposed here, since this class creates
                                // and owns it.
                                graphViewModel.Dispose();
                            }
                        }
                    }
                }

                // Only the first change in a burst queues a callback on the current thread's
                // dispatcher; that callback clears the flag and then raises HasChannels and
                // WatchChannelsChanged once.
                if (!m_updatingWatchChannels)
                {
                    m_updatingWatchChannels = true;
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                    {
                        // Skipped after Dispose; the flag then stays set, so no further callbacks
                        // are queued.
                        if (!m_isDisposed)
                        {
                            m_updatingWatchChannels = false;
                            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("HasChannels"));
                            OnWatchChannelsChanged();
                        }
                    }));
                }
            }
        }

        #endregion Methods

        #region IChartWidowViewModel 

        public IWatchChannelCollection WatchChannels
        {
            get { return m_watchChannels; }
        }

        public event EventHandler WatchChannelsChanged;

        private void OnWatchChannelsChanged()
        {
            // Copies the delegate to a local so a handler removed between the check and the call
            // cannot cause a null invocation.
            EventHandler handlers = WatchChannelsChanged;
            if (handlers != null)
            {
                handlers(this, EventArgs.Empty);
            }
        }

        public bool HasChannels
        {
            // Computed on each read, so bindings only see a new value after the deferred
            // notification in the change handler.
            get { return WatchChannels.Any(); }
        }

        public ObservableCollection<GraphViewModel> GraphViewModels
        {
            get { return m_graphViewModels; }
        }

        #endregion

        #region _IChartRecorderViewModel_

        public TimeSpan DataTimeSpan
        {
            get 
            { 
                return m_dataTimeSpan;
            }
            set
            {
                // Setting the same span does nothing. Otherwise the width is recalculated through
                // the ChartPlotWidth setter, which raises its own change (60 s gives 62000), and
                // every graph gets the new span before DataTimeSpan is announced.
                if (value != m_dataTimeSpan)
                {
                    m_dataTimeSpan = value;
                    ChartPlotWidth = (int)(m_dataTimeSpan.TotalMilliseconds + m_dataTimeSpanPadding.TotalMilliseconds);

                    foreach (GraphViewModel graphViewModel in GraphViewModels)
                    {
                        graphViewModel.DataTimeSpan = m_dataTimeSpan;
                    }

                    OnPropertyChanged(s_dataTimeSpanPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Can also be set directly; the next DataTimeSpan change overwrites it with span plus
        /// padding.
        /// </summary>
        public int ChartPlotWidth
        {
            get 
            { 
                return m_chartPlotWidth;
            }
            set
            {
                if (value != m_chartPlotWidth)
                {
                    m_chartPlotWidth = value;
                    OnPropertyChanged(s_chartPlotWidthPropertyChangedEventArgs);
                }
            }
        }

        public bool IsTilingEnabled
        {
            get 
            { 
                return m_isTilingEnabled;
            }
            set
            {
                if (value != m_isTilingEnabled)
                {
                    m_isTilingEnabled = value;
                    OnPropertyChanged(s_isTilingEnabledPropertyChangedEventArgs);
                }
            }
        }

        #endregion

        public override Control CreateControl()
        {
            // NaN width and height let WPF size the control from its layout, and stretch alignment
            // fills the space given.
            return new ChartRecorderControl
            {
                DataContext = this,
                Width = double.NaN,
                Height = double.NaN,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };
        }

        public override Control CreateSettingsControl()
        {
            // Each call builds a fresh settings view model wrapping this instance.
            return new ChartRecorderSettingsView
            {
                DataContext = new ChartRecorderSettingsViewModel(this)
            };
        }

        public override WatchControlConfig CreateConfig()
        {
            // Captures the current state as a ChartRecorderConfig, the same type the internal
            // constructor reads back.
            return new ChartRecorderConfig(this);
        }

        public override string ControlShortName
        {
            get { return WatchResources.ChartRecorderShortName; }
        }
    }
}
