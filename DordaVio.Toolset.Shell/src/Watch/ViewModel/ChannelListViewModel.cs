namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    using Config;
    using Controls;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Controls;
    using View;

    /// <summary>
    /// ViewModel class for watching channels.
    /// </summary>
    internal sealed class ChannelListViewModel
        : WatchControlViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelListViewModel" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="page">The page.</param>
        public ChannelListViewModel(Service.WatchSectionContext context, IWatchPageViewModel page)
            : base(context, page)
        {
            // The channel collection must exist before any member reads WatchChannels, so it is
            // created here even when the list starts empty.
            HookupWatchChannels(context);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelListViewModel" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="page">The page.</param>
        /// <param name="config">The configuration.</param>
        internal ChannelListViewModel(Service.WatchSectionContext context, IWatchPageViewModel page, ChannelListConfig config)
            : base(context, page, config)
        {
            // The null check has to come before HookupWatchChannels because the base constructor
            // has already run with this config.
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // Hooking up first means the AddRange below raises CollectionChanged, so HasChannels
            // and WatchChannelsChanged fire for the loaded channels.
            HookupWatchChannels(context);
            // Each channel takes the list-wide display mode and orientations from the config, so
            // every channel starts matching the list settings; bit fields are looked up by channel
            // name from the context.
            List<WatchChannel> watchChannels = config.Channels.Select(channel =>
                new WatchChannel
                {
                    ChannelName = channel.Name,
                    DisplayMode = config.DisplayMode,
                    Orientation = config.Orientation,
                    BitFieldOrientation = config.BitFieldOrientation,
                    BitFields = context.GetChannelBitFields(channel.Name)
                }).ToList();

            m_watchChannels.AddRange(watchChannels);
            // The backing fields are written directly so the property setters do not run, which
            // would loop over the channels again and call Save while the list is still being
            // loaded.
            m_displayMode = config.DisplayMode;
            m_orientation = config.Orientation;
            m_bitFieldOrientation = config.BitFieldOrientation;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooking before base.Dispose stops collection events from reaching this
                // instance while it is torn down; m_watchChannels is null afterwards, so
                // WatchChannels and IsVisible must not be used after disposal.
                UnhookWatchChannels();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is visible.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is visible; otherwise, <c>false</c>.
        /// </value>
        public override bool IsVisible
        {
            get
            {
                // Visibility is held by the channel collection, not by this view model, so hiding
                // the panel reaches every channel through one flag.
                return WatchChannels.IsVisible;
            }
            set
            {
                WatchChannels.IsVisible = value;
            }
        }

        /// <summary>
        /// Gets the collection of watch channels.
        /// </summary>
        public IWatchChannelCollection WatchChannels
        {
            get
            {
                return m_watchChannels;
            }
        }

        /// <summary>
        /// Handles changes to the watch channel collection.
        /// </summary>
        public event EventHandler WatchChannelsChanged;

        /// <summary>
        /// Raises the <see cref="WatchChannelsChanged" /> event.
        /// </summary>
        private void OnWatchChannelsChanged()
        {
            var args = WatchChannelsChanged;
            if (args != null)
            {
                args(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has channels.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has channels; otherwise, <c>false</c>.
        /// </value>
        public bool HasChannels
        {
            get
            {
                // Any() enumerates the collection; HasChannels is refreshed through
                // PropertyChanged from the collection handler, not from this getter.
                return WatchChannels.Any();
            }
        }

        /// <summary>
        /// Gets or sets the display mode.
        /// </summary>
        /// <value>
        /// The display mode.
        /// </value>
        public WatchChannelDisplayMode DisplayMode
        {
            get
            {
                return m_displayMode;
            }
            set
            {
                // Set returns true only when the value really changed, so setting the same mode
                // again neither rewrites the channels nor saves.
                if (Set(new PropertyChangedEventArgs("DisplayMode"), ref m_displayMode, value))
                {
                    // The channels are updated before Save so the saved configuration already
                    // holds the new mode.
                    UpdateChannelListDisplayMode();
                    Save();
                }
            }
        }

        /// <summary>
        /// Gets the orientation.
        /// </summary>
        /// <value>
        /// The orientation.
        /// </value>
        public Orientation Orientation
        {
            get
            {
                return m_orientation;
            }
            set
            {
                if (Set(new PropertyChangedEventArgs("Orientation"), ref m_orientation, value))
                {
                    UpdateChannelListOrientation();
                    Save();
                }
            }
        }

        /// <summary>
        /// Gets the orientation.
        /// </summary>
        /// <value>
        /// The orientation.
        /// </value>
        public Orientation BitFieldOrientation
        {
            get
            {
                return m_bitFieldOrientation;
            }
            set
            {
                if (Set(new PropertyChangedEventArgs("BitFieldOrientation"), ref m_bitFieldOrientation, value))
                {
                    // No reset is raised here, unlike the display mode and orientation updates;
                    // each channel is simply given the new bit field orientation.
                    UpdateBitFieldOrientation();
                    Save();
                }
            }
        }

        /// <summary>
        /// Creates the control.
        /// </summary>
        /// <returns>A control.</returns>
        public override Control CreateControl()
        {
            // NaN width and height mean auto size in WPF, so together with Stretch the list fills
            // its docking pane.
            return new ChannelListControl
            {
                DataContext = this,
                Width = double.NaN,
                Height = double.NaN,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };
        }

        /// <summary>
        /// Creates the settings control.
        /// </summary>
        /// <returns>A control.</returns>
        public override Control CreateSettingsControl()
        {
            // A new settings view model is made on each call; the page clears its DataContext and
            // disposes the control when the settings panel closes.
            return new ChannelListSettingsView
            {
                DataContext = new ChannelListSettingsViewModel(this)
            };
        }

        /// <summary>
        /// Creates a configuration.
        /// </summary>
        /// <returns>A Watch control configuration.</returns>
        public override WatchControlConfig CreateConfig()
        {
            return new ChannelListConfig(this);
        }

        /// <summary>
        /// Gets the short name to display in the title bar of a floating docking window.
        /// </summary>
        /// <value>
        /// The short name of the control.
        /// </value>
        public override string ControlShortName
        {
            get
            {
                return WatchResources.ChanneListControlShortName;
            }
        }

        /// <summary>
        /// Hookups the watch channels.
        /// </summary>
        private void HookupWatchChannels(Service.WatchSectionContext context)
        {
            m_watchChannels = new WatchChannelCollection(context);
            m_watchChannels.CollectionChanged += m_watchChannels_CollectionChanged;
        }

        /// <summary>
        /// Releases the watch channels.
        /// </summary>
        private void UnhookWatchChannels()
        {
            if (m_watchChannels != null)
            {
                m_watchChannels.CollectionChanged -= m_watchChannels_CollectionChanged;
                m_watchChannels.Dispose();
                m_watchChannels = null;
            }
        }

        /// <summary>
        /// Handles the CollectionChanged event of the m_watchChannels control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void m_watchChannels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or reset can change whether the list is empty, so HasChannels is
            // reported changed on every event instead of comparing counts.
            OnPropertyChanged(new PropertyChangedEventArgs("HasChannels"));
            OnWatchChannelsChanged();
        }

        /// <summary>
        /// Updates the channel list display mode.
        /// </summary>
        private void UpdateChannelListDisplayMode()
        {
            foreach (WatchChannel channel in WatchChannels)
            {
                channel.DisplayMode = DisplayMode;
            }

            // A reset makes bound views rebuild their item templates, which a display mode change
            // needs because it swaps the item layout.
            m_watchChannels.RaiseResetCollection();
        }

        /// <summary>
        /// Updates the channel list orientation.
        /// </summary>
        private void UpdateChannelListOrientation()
        {
            foreach (WatchChannel channel in WatchChannels)
            {
                channel.Orientation = Orientation;
            }

            m_watchChannels.RaiseResetCollection();
        }

        /// <summary>
        /// Updates the bit field orientation.
        /// </summary>
        private void UpdateBitFieldOrientation()
        {
            foreach (WatchChannel channel in WatchChannels)
            {
                channel.BitFieldOrientation = BitFieldOrientation;
            }
        }

        /// <summary>
        /// The display style.
        /// </summary>
        private WatchChannelDisplayMode m_displayMode;

        /// <summary>
        /// The orientation
        /// </summary>
        private Orientation m_orientation = Orientation.Vertical;

        /// <summary>
        /// The bit field orientation
        /// </summary>
        private Orientation m_bitFieldOrientation;

        /// <summary>
        /// The WatchChannels field.
        /// </summary>
        private WatchChannelCollection m_watchChannels;
    }
}
