using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Shell.Watch.ViewModel;

namespace DordaVio.Toolset.Shell.Watch.Service
{
    /// <summary>
    /// Manages the watch service and telltale service of the active device for the watch section.
    /// </summary>
    class WatchSectionContext
    {

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WatchSectionContext"/> class.
        /// </summary>
        /// <param name="commsManager">The COMMS Manager.</param>
        /// <param name="channelDatabase">The channel database (externally managed).</param>
        /// <param name="diagnosticOptions">The diagnostic options.</param>
        internal WatchSectionContext(ICommsManager commsManager, ChannelDatabase channelDatabase, DiagnosticOptions diagnosticOptions)
        {
            // check only inputs
            Assert.IsNotNull(commsManager, nameof(commsManager));
            Assert.IsNotNull(channelDatabase, nameof(channelDatabase));
            Assert.IsNotNull(diagnosticOptions, nameof(diagnosticOptions));

            // create the available channels
            this.AvailableChannels = new Dictionary<string, IChannelInformation>();

            // set the channel subscription
            this.m_channelsToSubscribe = new List<WatchChannel>();
            this.m_channelsToUnsubscribe = new List<WatchChannel>();
            this.m_currentWatchChannels = new List<WatchChannel>();

            // save off dependencies
            this.ChannelDatabase = channelDatabase;
            this.DiagnosticOptions = diagnosticOptions;

            // save and connect to the comms manager
            this.CommsManager = commsManager;
            // The handler stays subscribed for the life of this object, because no code here ever
            // unhooks it.
            this.CommsManager.ActiveDeviceChanged += this.CommsManager_ActiveDeviceChanged;

            // hook up to the active watch service
            this.HookupActiveDevice();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the view model.
        /// </summary>
        /// <value>The view model.</value>
        internal WatchSectionViewModel ViewModel { get; set; }

        /// <summary>
        /// Gets the configuration filename for a Watch Configuration file.
        /// </summary>
        /// <value>The configuration file name.</value>
        static string ConfigurationFileName
        {
            get
            {
                // The path is rebuilt on every access, so load and save always use the current
                // settings store directory.
                string directory = ApplicationDetails.GetSubStore("Settings");
                return Path.Combine(directory, "Watch.xml");
            }
        }

        /// <summary>
        /// Gets the available channels.
        /// </summary>
        public IDictionary<string, IChannelInformation> AvailableChannels { get; private set; }

        /// <summary>
        /// Gets the comms manager instance.
        /// </summary>
        /// <value>The comms manager.</value>
        public ICommsManager CommsManager { get; private set; }

        /// <summary>
        /// Gets the channel database.
        /// </summary>
        /// <value>The channel database.</value>
        public ChannelDatabase ChannelDatabase { get; private set; }

        /// <summary>
        /// Gets the diagnostic options.
        /// </summary>
        /// <value>The diagnostic options.</value>
        public DiagnosticOptions DiagnosticOptions { get; private set; }

        /// <summary>
        /// Gets or sets the watch service.
        /// </summary>
        /// <value>The watch service.</value>
        IWatchService WatchService
        {
            get { return m_watchService; }
            // On a service swap, the tracked subscriptions are taken off the old service and put
            // on the new one, so the watch view stays subscribed across device changes.
            set
            {
                // only if changed
                if (m_watchService != value)
                {
                    // if already a watch service, remove our current subscriptions from it
                    if (m_watchService != null)
                    {
                        // remove the current subscriptions
                        m_watchService.Unsubscribe(m_currentWatchChannels);
                    } // if

                    // assign
                    m_watchService = value;

                    // if already assigned, add ourselves to the existing subscriptions
                    if (m_watchService != null)
                    {
                        // add the current subscriptions
                        m_watchService.Subscribe(m_currentWatchChannels);

                        // available channels
                        this.AvailableChannels = m_watchService.AvailableChannels;
                    } // if
                } // if

                // use a change scope to trigger the available channels changed event
                using (GetChangeScope())
                {
                    // raise the changed event
                    this.OnAvailableChannelsChanged();
                } // using
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has an active watch service.
        /// </summary>
        /// <value>The has active watch service.</value>
        public bool HasActiveWatchService
        {
            get
            {
                return (this.WatchService != null);
            }
        }

        /// <summary>
        /// Gets the telltale service.
        /// </summary>
        /// <value>The telltale service.</value>
        public ITelltaleService TelltaleService
        {
            get { return m_telltaleService; }
            // Changing fires before the field changes so listeners can detach from the old
            // service. Changed fires after so they can attach to the new one. Both fire even when
            // the value is the same.
            private set
            {
                // first call to allow unattachment
                this.OnTelltaleServiceChanging();

                // do the change
                m_telltaleService = value;

                // second call to allow attachment
                this.OnTelltaleServiceChanged();
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Triggered when the Available Channels list changes.
        /// </summary>
        public event EventHandler AvailableChannelsChanged;

        /// <summary>
        /// Triggered when the telltale service is about to change
        /// </summary>
        public event EventHandler TelltaleServiceChanging;

        /// <summary>
        /// Triggered when the telltale service has just changed
        /// </summary>
        public event EventHandler TelltaleServiceChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Saves the configuration.
        /// </summary>
        public void SaveConfiguration()
        {
            // check there is a view model
            if (this.ViewModel != null)
            {
                // create the configuration
                XmlSerializer serializer = new XmlSerializer(typeof(Config.WatchConfiguration));
                XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, IndentChars = "\t" };

                // determine the filename
                using (XmlWriter writer = XmlWriter.Create(ConfigurationFileName, settings))
                {
                    // make a copy of the current configuration
                    Config.WatchConfiguration configuration = new Config.WatchConfiguration(this.ViewModel, TrackMapDataFactory.Instance);

                    // serialize
                    serializer.Serialize(writer, configuration);
                } // using
            } // if
        }

        /// <summary>
        /// Loads the configuration.
        /// </summary>
        /// <returns>Returns the deserialized configuration object</returns>
        public Config.WatchConfiguration LoadConfiguration()
        {
            Config.WatchConfiguration configuration = null;

            // check the configuration file exists
            if (File.Exists(ConfigurationFileName))
            {
                // create an XML reader
                XmlReaderSettings settings = new XmlReaderSettings() { IgnoreWhitespace = true };
                Config.LegacyWatchConfiguration migrateConfiguration = null;

                // attempt to deserialize
                try
                {
                    // The root element's namespace selects the format: v4 is read directly, and v3
                    // is read as the legacy type and upgraded below. Any other namespace leaves
                    // both null, so null is returned.
                    using (XmlReader reader = XmlReader.Create(ConfigurationFileName, settings))
                    {
                        reader.MoveToContent();

                        // check for current version
                        if (reader.NamespaceURI == Config.WatchConfiguration.Namespace)
                        {
                            // create the configuration
                            XmlSerializer serializer = new XmlSerializer(typeof(Config.WatchConfiguration));
                            configuration = (Config.WatchConfiguration)serializer.Deserialize(reader);
                        } // if
                        else if (reader.NamespaceURI == Config.LegacyWatchConfiguration.Namespace)
                        {
                            // create the configuration
                            XmlSerializer serializer = new XmlSerializer(typeof(Config.LegacyWatchConfiguration));
                            migrateConfiguration = (Config.LegacyWatchConfiguration)serializer.Deserialize(reader);
                        } // else if
                    } // using
                } // try
                catch (XmlException)
                {
                    // swallow xml errors and assume an incorrect file
                } // catch
                catch (System.Runtime.Serialization.SerializationException)
                {
                    // swallow serialization errors and assume an incorrect file
                } // catch
                catch (InvalidOperationException)
                {
                     // swallow, this is because the xml is of the wrong type
                } // catch

                // check whether migration required, if so, upgrade
                if (migrateConfiguration != null)
                {
                    // upgrade
                    configuration = migrateConfiguration.Upgrade();
                } // if
            } // if

            // check configuration exists
            if (configuration != null)
            {
                // bootstrap the loaded configuration
                configuration.SetWatchSectionViewModel(this.ViewModel);

                // replace the map data instance if present
                if (configuration.MapConfiguration != null)
                {
                    // set the track map data
                    TrackMapDataFactory.ReplaceInstance(configuration.MapConfiguration.CreateTrackMapData());
                } // if
            } // if

            // return to caller
            return configuration;
        }

        /// <summary>
        /// Gets the channel bit fields for a channel of the given name.
        /// </summary>
        /// <param name="channelName">Name of the channel.</param>
        /// <returns>Return the possible bit fields for the channel.</returns>
        public IEnumerable<BitField> GetChannelBitFields(string channelName)
        {
            // make a copy to avoid threading issues
            var service = m_watchService;
            // This is a shared read-only empty list, returned when there is no service or the
            // channel has no bit fields. It is never null.
            IEnumerable<BitField> bitFields = s_emptyBitFields;

            // try to find the list of bit fields
            BitField[] channelBitFields;
            if (service != null && service.BitFields.TryGetValue(channelName, out channelBitFields))
            {
                // found the bitfields
                bitFields = channelBitFields;
            } // if

            // no bit fields found, return empty list
            return bitFields;
        }

        /// <summary>
        /// Gets the watch channel for the commonly tracked channel.
        /// </summary>
        /// <param name="commonChannel">The common channel.</param>
        /// <returns>Returns the watch channel instance for the commonly tracked channel name.</returns>
        public WatchChannel GetWatchChannel(Toolset.DataSets.CommonChannel commonChannel)
        {
            WatchChannel channel = null;

            // check we have a watch service
            if (m_watchService != null)
            {
                // get the common channel name for the device
                string channelName = m_watchService.GetCommonChannelName(commonChannel);

                // check we have a valid channel name
                if (string.IsNullOrEmpty(channelName) == false)
                {
                    // make a new channel
                    channel = new WatchChannel() { ChannelName = channelName };
                } // if
            } // if

            // return to caller
            return channel;
        }

        /// <summary>
        /// Subscribes to the specified channel.
        /// </summary>
        /// <param name="channelsToSubscribe">The channel to subscribe.</param>
        public void Subscribe(IEnumerable<WatchChannel> channelsToSubscribe)
        {
            // add the channel
            foreach (WatchChannel channel in channelsToSubscribe)
            {
                // check not already present
                if (m_channelsToSubscribe.Contains(channel) == false)
                {
                    // A channel listed twice in one call, or again before the next flush, is
                    // queued only once.
                    m_channelsToSubscribe.Add(channel);
                } // if
            } // foreach

            // if not currently in an update scope, update the channel subscriptions
            if (!m_inScope)
            {
                // Outside a scope every call flushes at once. Inside a scope the request stays
                // queued until the outermost scope is disposed.
                this.OnUpdateWatchServiceChannelSubscriptions();
            } // if
        }

        /// <summary>
        /// Unsubscribes from the specified channel.
        /// </summary>
        /// <param name="channelsToUnsubscribe">The channel to unsubscribe.</param>
        public void Unsubscribe(IEnumerable<WatchChannel> channelsToUnsubscribe)
        {
            // queue the channel for removal
            foreach (WatchChannel channel in channelsToUnsubscribe)
            {
                // check not already present
                if (m_channelsToUnsubscribe.Contains(channel) == false)
                {
                    // A channel listed twice in one call, or again before the next flush, is
                    // queued only once.
                    m_channelsToUnsubscribe.Add(channel);
                } // if
            } // foreach

            // if not currently in an update scope, update the channel subscriptions
            if (!m_inScope)
            {
                // Outside a scope every call flushes at once. Inside a scope the request stays
                // queued until the outermost scope is disposed.
                this.OnUpdateWatchServiceChannelSubscriptions();
            } // if
        }

        /// <summary>
        /// Updates the Actual watch service instances channel subscriptions.  This ensures that
        /// as many WatchSection state changes are in one go as possible to avoid slow WatchService re-creation.
        /// </summary>
        void OnUpdateWatchServiceChannelSubscriptions()
        {
            // check to see anything to do; with no watch service yet, only the requests are
            // tracked, for when one is assigned
            if (m_channelsToSubscribe.Any() || m_channelsToUnsubscribe.Any())
            {
                // wrap in a WatchService change scope to achieve the desired result
                using (m_watchService?.GetChangeScope())
                {
                    // first, remove the watch subscriptions - avoids resends of data when valid channels are re-added (and there are duplicates in the existing and removal lists)
                    if (m_channelsToUnsubscribe.Any())
                    {
                        // unsubscribe to the watch service
                        m_watchService?.Unsubscribe(m_channelsToUnsubscribe.Cast<IWatchClient>().ToList());

                        // remove from the list
                        foreach (WatchChannel channel in m_channelsToUnsubscribe)
                        {
                            // A channel that was queued for removal but never subscribed is simply
                            // absent from m_currentWatchChannels, so removing it does nothing.
                            m_currentWatchChannels.Remove(channel);
                        } // foreach
                    } // if

                    // second, add the subscriptions
                    if (m_channelsToSubscribe.Any())
                    {
                        // subscribe to the watch service
                        m_watchService?.Subscribe(m_channelsToSubscribe.Cast<IWatchClient>().ToList());

                        // update the current list of subscriptions to match this
                        foreach (WatchChannel channel in m_channelsToSubscribe)
                        {
                            // check the channel not already present
                            if (m_currentWatchChannels.Contains(channel) == false)
                            {
                                // m_currentWatchChannels mirrors what the service holds, so a swap
                                // of the watch service can move these exact subscriptions across.
                                // Entries must not be duplicated here.
                                m_currentWatchChannels.Add(channel);
                            } // if
                        } // foreach
                    } // if
                } // using
            } // if

            // reset the scope
            m_inScope = false;

            // clear the lists
            m_channelsToSubscribe.Clear();
            m_channelsToUnsubscribe.Clear();
        }

        /// <summary>
        /// Gets a scope in which to manage multiple changes that require the watch service channel subscriptions to be updated.
        /// </summary>
        /// <returns>Returns the scope to dispose of to signal the end of scope.</returns>
        public IDisposable GetChangeScope()
        {
            // avoid issues with nested scopes
            ChangeScope scope;
            // Nested scopes are detected only through this flag, so scopes are expected to be
            // opened and disposed on a single thread.
            if (!m_inScope)
            {
                // start a new scope
                m_inScope = true;
                // The outermost scope owns the flush: disposing it runs
                // OnUpdateWatchServiceChannelSubscriptions once for every Subscribe and
                // Unsubscribe queued inside it. Inner scopes get an empty action so a nested
                // dispose cannot flush early or clear m_inScope while the outer scope is still
                // open.
                scope = new ChangeScope(OnUpdateWatchServiceChannelSubscriptions);
            } // if
            else
            {
                // in a current scope, avoid a nested scope and just return an empty scope
                scope = new ChangeScope(null);
            } // else

            // return scope to caller
            return scope;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles the ActiveDeviceChanged event of the CommsManager control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        void CommsManager_ActiveDeviceChanged(object sender, EventArgs e)
        {
            // update the watch service that we are using
            HookupActiveDevice();
        }

        /// <summary>
        /// Hooks up to the active device of the COMMS manager.
        /// </summary>
        void HookupActiveDevice()
        {
            // unhook from existing device (if any)
            this.UnhookActiveDevice();

            // get the active device
            m_activeDevice = this.CommsManager.ActiveDevice;

            // update watch service and non-COMMS manager using properties
            this.UpdateWatchService();
            // Both services are read from CommsManager.ActiveDevice rather than m_activeDevice,
            // and the same methods also serve the device's own change events.
            this.UpdateTelltaleService();

            // check the manager is active
            if (m_activeDevice != null)
            {
                // hook up events
                m_activeDevice.TelltaleServiceChanged += new EventHandler<EventArgs>(m_activeDevice_TelltaleServiceChanged);
                m_activeDevice.WatchServiceChanged += new EventHandler<EventArgs>(m_activeDevice_WatchServiceChanged);
            }
        }

        /// <summary>
        /// Unhooks the active device.
        /// </summary>
        void UnhookActiveDevice()
        {
            // check we have an active device
            if (m_activeDevice != null)
            {
                // unhook events
                m_activeDevice.TelltaleServiceChanged -= m_activeDevice_TelltaleServiceChanged;
                m_activeDevice.WatchServiceChanged -= m_activeDevice_WatchServiceChanged;

                // clear
                m_activeDevice = null;
            } // if
        }

        /// <summary>
        /// Handles the TelltaleServiceChanged event of the ActiveDevice control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        void m_activeDevice_TelltaleServiceChanged(object sender, EventArgs e)
        {
            // update the telltale service
            UpdateTelltaleService();
        }

        /// <summary>
        /// Handles the WatchServiceChanged event of the ActiveDevice control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        void m_activeDevice_WatchServiceChanged(object sender, EventArgs e)
        {
            // update the watch service
            UpdateWatchService();
        }

        /// <summary>
        /// Updates the watch service.
        /// </summary>
        void UpdateWatchService()
        {
            // update the watch service
            this.WatchService = this.CommsManager.ActiveDevice != null ? this.CommsManager.ActiveDevice.WatchService : null;
        }

        /// <summary>
        /// Updates the telltale service.
        /// </summary>
        void UpdateTelltaleService()
        {
            // update the telltale service
            this.TelltaleService = this.CommsManager.ActiveDevice != null ? this.CommsManager.ActiveDevice.TelltaleService : null;
        }

        #endregion

        #region Methods (NotifyPropertyChanged)

        void OnAvailableChannelsChanged()
        {
            // check subscribers
            if (this.AvailableChannelsChanged != null)
            {
                this.AvailableChannelsChanged(this, EventArgs.Empty);
            } // if
        }

        void OnTelltaleServiceChanging()
        {
            // check subscribers
            if (this.TelltaleServiceChanging != null)
            {
                this.TelltaleServiceChanging(this, EventArgs.Empty);
            } // if
        }

        void OnTelltaleServiceChanged()
        {
            // check subscribers
            if (this.TelltaleServiceChanged != null)
            {
                this.TelltaleServiceChanged(this, EventArgs.Empty);
            } // if
        }

        #endregion

        #region Fields

        /// <summary>
        /// Empty list of bit fields used in GetChannelBitFields if we don't find a specific channel's BitFields
        /// </summary>
        private readonly static IEnumerable<BitField> s_emptyBitFields = new List<BitField>().AsReadOnly();

        /// <summary>
        /// The active device.
        /// </summary>
        IDevice m_activeDevice;

        /// <summary>
        /// The watch service
        /// </summary>
        IWatchService m_watchService;

        /// <summary>
        /// The telltale service
        /// </summary>
        ITelltaleService m_telltaleService;

        /// <summary>
        /// List of channels to subscribe when the subscriptions are updated.
        /// </summary>
        List<WatchChannel> m_channelsToSubscribe;

        /// <summary>
        /// List of channels to unsubscribe from when the subscriptions are updated.
        /// </summary>
        List<WatchChannel> m_channelsToUnsubscribe;

        /// <summary>
        /// Contains the current channels watched.
        /// </summary>
        List<WatchChannel> m_currentWatchChannels;

        /// <summary>
        /// Indicates whether we have an active change scope.
        /// </summary>
        bool m_inScope;

        #endregion
    }
}
