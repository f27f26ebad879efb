namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    using Ethernet;
    using Newtonsoft.Json;
    using DordaVio;
    using DordaVio.Toolset;
    using DordaVio.Toolset.Shell.Properties;
    using DordaVio.Toolset.Shell.Watch.Interfaces;
    using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
    using DordaVio.Toolset.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Threading;
    using Telemetry.Service;

    internal abstract class RadioViewModel<TDecodeEngine> : TelemetrySourceViewModel<TDecodeEngine>, IRadioViewModel, IRadioDecodeEngineCallback
        where TDecodeEngine : RadioDecodeEngine
    {


        /// <summary>
        /// The event args are cached once per type so that frequent statistics updates do not
        /// allocate a new object on every change.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_coveragePropertyChanged = new PropertyChangedEventArgs(nameof(Coverage));
        private static readonly PropertyChangedEventArgs s_numberOfTelemetryPacketsPropertyChanged = new PropertyChangedEventArgs(nameof(NumberOfTelemetryPackets));
        private static readonly PropertyChangedEventArgs s_numberOfBadTelemetryPacketsPropertyChanged = new PropertyChangedEventArgs(nameof(NumberOfBadTelemetryPackets));
        private static readonly PropertyChangedEventArgs s_telemetryReceptionThroughputPropertyChanged = new PropertyChangedEventArgs(nameof(TelemetryReceptionThroughput));
        private static readonly PropertyChangedEventArgs s_amountOfBadDataReceivedPropertyChanged = new PropertyChangedEventArgs(nameof(AmountOfBadDataReceived));
        private static readonly PropertyChangedEventArgs s_telemetryStatusPropertyChanged = new PropertyChangedEventArgs(nameof(TelemetryStatus));
        private static readonly PropertyChangedEventArgs s_telemetryStatusBitFieldsPropertyChanged = new PropertyChangedEventArgs(nameof(TelemetryStatusBitFields));
        private static readonly PropertyChangedEventArgs s_deviceNamePropertyChanged = new PropertyChangedEventArgs(nameof(DeviceName));
        
        /// <summary>
        /// A client for live statistics.
        /// </summary>
        private sealed class WatchClient : IWatchClient
        {
            private readonly Action<double> m_callback;
            /// <summary>
            /// The channel name identifies the statistic within the watch service. Each value
            /// received is passed on to the callback unchanged.
            /// </summary>
            public WatchClient(string name, Action<double> callback)
            {
                ChannelName = name;
                m_callback = callback;
            }

            public string ChannelName { get; private set; }

            public void UpdateValue(double value)
            {
                m_callback(value);
            }
        }

        private double m_coverage;
        private long m_numberOfTelemetryPackets;
        private long m_numberOfBadTelemetryPackets;
        private string m_telemetryReceptionThroughput = WatchResources.NoData;
        private string m_amountOfBadDataReceived = WatchResources.NoData;
        /// <summary>
        /// NaN marks the reception status as not yet received until the first value arrives from
        /// the watch service.
        /// </summary>
        private double m_telemetryStatus = double.NaN;
        private IEnumerable<BitField> m_telemetryStatusBitFields = Enumerable.Empty<BitField>();
        private string m_deviceName;
        private bool m_isDisposed;
        private WatchClient m_amountOfBadDataReceivedClient;
        private WatchClient m_telemetryReceptionThroughputClient;
        private WatchClient m_receptionStatusClient;
        private WatchClient m_numberOfTelemetryPacketsClient;
        private WatchClient m_numberOfBadTelemetryPacketsClient;
        private WatchClient m_coverageClient;

        private IWatchService m_statisticsWatchService;
        private object m_watchServiceLock = new object();
        private List<IWatchClient> m_subscribedStatisticsClients = new List<IWatchClient>();

        private readonly EthernetService m_ethernetService;
        private IDevice m_connectedDevice;

        /// <summary>
        /// Initialises the view model.
        /// </summary>
        /// <param name="engine">The decode engine.</param>
        /// <param name="ethernetService">The ethernet service.</param>
        protected RadioViewModel(TDecodeEngine engine, EthernetService ethernetService)
            : base(engine)
        {
            // The device name starts as "no device connected" until a connection update arrives.
            DeviceName = WatchResources.NoDeviceConnected;
            m_ethernetService = ethernetService;
            m_ethernetService.Devices.CollectionChanged += Devices_CollectionChanged;

            // Build the bit fields for the channel status.
            TelemetryStatusBitFields = engine.ReceptionStatusBitFields.ToList();

            // Both commands must exist before UpdateCommands runs, because it sets their enabled
            // state.
            CopyFileNameCommand = new ParameterlessCommand(OnCopyFileName);
            UpdateNowCommand = new ParameterlessCommand(OnUpdateNow);
            UpdateCommands();

            // Clients are created and subscribed under the same lock that the dispatcher callbacks
            // and Dispose use, so the client list and the service are always changed together.
            lock (m_watchServiceLock)
            {
                m_statisticsWatchService = engine.StatisticsWatchService;

                CreateStatisticsClients();

                SubscribeStatisticsClients();
            }
        }

        /// <summary>
        /// Disposes of the view model.
        /// </summary>
        /// <param name="disposing">A value indicating whether the object is disposing.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // Unsubscribing and clearing the service under the lock means any later subscribe
                // step finds no service to subscribe to.
                lock (m_watchServiceLock)
                {
                    UnsubscribeStatisticsClients();
                    m_statisticsWatchService = null;
                }
                // Handlers on the shared ethernet service and on the device are removed here, so
                // neither keeps this view model alive after disposal.
                m_ethernetService.Devices.CollectionChanged -= Devices_CollectionChanged;
                if (m_connectedDevice != null)
                {
                    m_connectedDevice.IdChanged -= m_connectedDevice_IdChanged;
                    m_connectedDevice = null;
                }

                m_amountOfBadDataReceivedClient = null;
                m_telemetryReceptionThroughputClient = null;
                m_receptionStatusClient = null;
                m_numberOfTelemetryPacketsClient = null;
                m_numberOfBadTelemetryPacketsClient = null;
                m_coverageClient = null;

                // This is set last. Dispatcher actions queued by engine callbacks check it and do
                // nothing once it is set.
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Gets the coverage.
        /// </summary>
        public double Coverage
        {
            get { return m_coverage; }
            private set
            {
                // NaN is shown as zero coverage. Values above 1 are capped at 1, but values below
                // zero are passed through unchanged.
                if (double.IsNaN(value))
                {
                    value = 0;
                }
                value = Math.Min(1, value);
                Set(s_coveragePropertyChanged, ref m_coverage, value);
            }
        }

        /// <summary>
        /// Gets the number of telemetry packets received.
        /// </summary>
        public long NumberOfTelemetryPackets
        {
            get { return m_numberOfTelemetryPackets; }
            private set { Set(s_numberOfTelemetryPacketsPropertyChanged, ref m_numberOfTelemetryPackets, value); }
        }

        /// <summary>
        /// Gets the number of bad telemetry packets.
        /// </summary>
        public long NumberOfBadTelemetryPackets
        {
            get { return m_numberOfBadTelemetryPackets; }
            private set { Set(s_numberOfBadTelemetryPacketsPropertyChanged, ref m_numberOfBadTelemetryPackets, value); }
        }

        /// <summary>
        /// Gets the telemetry reception throughput.
        /// </summary>
        public string TelemetryReceptionThroughput
        {
            get { return m_telemetryReceptionThroughput; }
            private set { Set(s_telemetryReceptionThroughputPropertyChanged, ref m_telemetryReceptionThroughput, value); }
        }

        /// <summary>
        /// Gets the amount of bad data received.
        /// </summary>
        public string AmountOfBadDataReceived
        {
            get { return m_amountOfBadDataReceived; }
            private set { Set(s_amountOfBadDataReceivedPropertyChanged, ref m_amountOfBadDataReceived, value); }
        }

        /// <summary>
        /// Gets the telemetry status.
        /// </summary>
        public double TelemetryStatus
        {
            get { return m_telemetryStatus; }
            private set { Set(s_telemetryStatusPropertyChanged, ref m_telemetryStatus, value); }
        }

        /// <summary>
        /// Gets the telemetry status bit fields.
        /// </summary>
        public IEnumerable<BitField> TelemetryStatusBitFields
        {
            get { return m_telemetryStatusBitFields; }
            private set { Set(s_telemetryStatusBitFieldsPropertyChanged, ref m_telemetryStatusBitFields, value); }
        }

        /// <summary>
        /// Gets the device name. The format is "name [serialnumber]".
        /// </summary>
        public string DeviceName
        {
            get { return m_deviceName; }
            private set { Set(s_deviceNamePropertyChanged, ref m_deviceName, value); }
        }

        /// <summary>
        /// Gets the data setup name.
        /// </summary>
        public string SetupName
        {
            get { return Decoder.SetupName; }
        }

        /// <summary>
        /// Gets the data setup time.
        /// </summary>
        public string SetupTime
        {
            get { return Decoder.SetupTime; }
        }

        /// <summary>
        /// Gets the status description.
        /// </summary>
        public virtual string StatusDescription
        {
            get { return WatchResources.StatusDefault; }
        }

        /// <summary>
        /// Gets the reception status name.
        /// </summary>
        public string ReceptionStatusName
        {
            get { return Decoder.ReceptionStatusName; }
        }

        /// <summary>
        /// Gets the coverage name.
        /// </summary>
        public string CoverageName
        {
            get { return Decoder.CoverageName; }
        }

        /// <summary>
        /// Gets the number of telemetry packets name.
        /// </summary>
        public string NumberOfTelemetryPacketsName
        {
            get { return Decoder.NumberOfTelemetryPacketsName; }
        }

        /// <summary>
        /// Gets the telemetry reception throughput name.
        /// </summary>
        public string TelemetryReceptionThroughputName
        {
            get { return Decoder.TelemetryReceptionThroughputName; }
        }

        /// <summary>
        /// Gets the number of bad telemetry packets name.
        /// </summary>
        public string NumberOfBadTelemetryPacketsName
        {
            get { return Decoder.NumberOfBadTelemetryPacketsName; }
        }

        /// <summary>
        /// Gets the amount of bad data received name.
        /// </summary>
        public string AmountOfBadDataReceivedName
        {
            get { return Decoder.AmountOfBadDataReceivedName; }
        }

        /// <summary>
        /// Gets the logging status.
        /// </summary>
        public LoggingStatus LoggingStatus
        {
            get { return Decoder.LoggingStatus; }
        }

        /// <summary>
        /// Gets the logging file name.
        /// </summary>
        public string LoggingFileName
        {
            get { return Decoder.LoggingFileName; }
        }

        #region Copy File Name
        /// <summary>
        /// Gets the command that copies the logged data file name to the clipboard.
        /// </summary>
        public ParameterlessCommand CopyFileNameCommand { get; private set; }

        /// <summary>
        /// Copies the logged data file name to the clipboard.
        /// </summary>
        private void OnCopyFileName()
        {
            RadioDecodeEngine engine = Decoder;
            // Nothing is copied when there is no log file name. The engine is read into a local so
            // the same instance is checked and used.
            if (!string.IsNullOrEmpty(engine.LoggingFileName))
            {
                try
                {
                    Clipboard.SetText(engine.LoggingFileName);
                }
                catch (COMException ex)
                {
                    string failedToCopyToClipboardMessage = string.Format(CultureInfo.CurrentCulture,
                        Resources.FailedToCopyToClipboardFormat, ex.Message);
                    MessageBox.Show(Application.Current.MainWindow, failedToCopyToClipboardMessage, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        #endregion

        #region Update Now
        /// <summary>
        /// Gets the command that updates the logged data file immediately.
        /// </summary>
        public ParameterlessCommand UpdateNowCommand { get; private set; }

        /// <summary>
        /// Updates the logged data file immediately.
        /// </summary>
        private void OnUpdateNow()
        {
            Decoder.UpdateLoggedDataFile();
        }
        #endregion

        private void UpdateCommands()
        {
            // Reconnecting is only possible while the decoder is enabled.
            ReconnectCommand.IsExecuteDisabled = !Decoder.IsEnabled;

            LoggingStatus loggingStatus = Decoder.LoggingStatus;
            // The default branch throws for any value not listed here, so every new LoggingStatus
            // value needs its own case in this switch.
            switch (loggingStatus)
            {
                case LoggingStatus.Disabled:
                    CopyFileNameCommand.IsExecuteDisabled = true;
                    UpdateNowCommand.IsExecuteDisabled = true;
                    break;
                case LoggingStatus.Starting:
                    CopyFileNameCommand.IsExecuteDisabled = true;
                    UpdateNowCommand.IsExecuteDisabled = true;
                    break;
                case LoggingStatus.AwaitingData:
                    {
                        // While awaiting data, copying and updating are only possible once a log
                        // file name has been assigned.
                        bool notLogging = string.IsNullOrEmpty(Decoder.LoggingFileName);
                        CopyFileNameCommand.IsExecuteDisabled = notLogging;
                        UpdateNowCommand.IsExecuteDisabled = notLogging;
                    }
                    break;
                case LoggingStatus.UpdatingFile:
                case LoggingStatus.Stopping:
                case LoggingStatus.Complete:
                case LoggingStatus.NoSetup:
                case LoggingStatus.AccessDenied:
                case LoggingStatus.PathContainsInvalidCharacters:
                case LoggingStatus.PathTooLong:
                case LoggingStatus.DestinationDirectoryDoesNotExist:
                case LoggingStatus.FileAlreadyExists:
                case LoggingStatus.InvalidPath:
                case LoggingStatus.FailedToCreateFile:
                case LoggingStatus.FileLocked:
                    // In these states a file name may be copied, but an immediate update is only
                    // allowed while the decoder is actually logging.
                    CopyFileNameCommand.IsExecuteDisabled = false;
                    UpdateNowCommand.IsExecuteDisabled = true;
                    break;
                case LoggingStatus.Logging:
                    CopyFileNameCommand.IsExecuteDisabled = false;
                    UpdateNowCommand.IsExecuteDisabled = false;
                    break;
                default:
                    throw new UnexpectedEnumValueException("LoggingStatus", (int)loggingStatus, typeof(LoggingStatus));
            }
        }

        private void UpdateDeviceName()
        {
            // If we are disposed of don't update device details.
            if (!m_isDisposed)
            {
                if (Decoder.IsConnected)
                {
                    string deviceName = Decoder.DeviceName;
                    int serialNumber = Decoder.SerialNumber;

                    if (string.IsNullOrEmpty(deviceName))
                    {
                        // Unknown...
                        DeviceName = string.Format(CultureInfo.CurrentCulture, WatchResources.DefaultDeviceNameFormat, WatchResources.UnknownDeviceName, serialNumber);
                    }
                    else
                    {
                        // Find the device with this information in the parent viewmodel ethernet service devices.
                        IDevice connectedDevice = m_ethernetService.Devices
                            .FirstOrDefault<EthernetDevice>(device => device.SerialNumber == serialNumber && device.DeviceName == deviceName);

                        // Unsubscribe from the existing device id changed event.
                        if (m_connectedDevice != null)
                        {
                            // The handler is removed from the previous device before the field is
                            // replaced. Otherwise old devices would keep updating the name, or the
                            // handler would be attached twice when the same device is found again.
                            m_connectedDevice.IdChanged -= m_connectedDevice_IdChanged;
                        }

                        // Update the connected device.
                        m_connectedDevice = connectedDevice;

                        // Do we have a valid device?
                        if (m_connectedDevice != null)
                        {
                            // Subscribe to changes to the Id of the device.
                            m_connectedDevice.IdChanged += m_connectedDevice_IdChanged;

                            // Connected to a device that exists in the parent ethernet service devices use the Id.
                            DeviceName = m_connectedDevice.Id;
                        }
                        else
                        {
                            // Just use the name as transmitted.
                            DeviceName = string.Format(CultureInfo.CurrentCulture, WatchResources.DefaultDeviceNameFormat, deviceName, serialNumber);
                        }
                    }
                }
                else
                {
                    DeviceName = WatchResources.NoDeviceConnected;
                }
            }
        }

        /// <summary>
        /// Handles the change of the connected device id.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void m_connectedDevice_IdChanged(object sender, EventArgs e)
        {
            // The Id of a known device takes the place of the transmitted name and serial number.
            DeviceName = m_connectedDevice.Id;
        }


        /// <summary>
        /// Handles changes to the device collection of the ethernet service, updates that the device we are monitoring may
        /// have been removed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // If the connected device has been removed then we must update device details.
            if (m_connectedDevice != null && e.OldItems != null && e.OldItems.Contains(m_connectedDevice))
            {
                UpdateDeviceName();
            }
        }

        /// <summary>
        /// Creates statistics clients for the selected channels.
        /// </summary>
        private void CreateStatisticsClients()
        {
            UpdateStatisticsClient(Decoder.TelemetryReceptionThroughputName, UpdateTelemetryReceptionThroughput, out m_telemetryReceptionThroughputClient);
            // The reception status and coverage are taken as doubles, and the packet counts are
            // truncated to long.
            UpdateStatisticsClient(Decoder.ReceptionStatusName, (value) => TelemetryStatus = value, out m_receptionStatusClient);
            UpdateStatisticsClient(Decoder.NumberOfTelemetryPacketsName, (value) => NumberOfTelemetryPackets = (long)value,out m_numberOfTelemetryPacketsClient);
            UpdateStatisticsClient(Decoder.NumberOfBadTelemetryPacketsName, (value) => NumberOfBadTelemetryPackets = (long)value, out m_numberOfBadTelemetryPacketsClient);
            UpdateStatisticsClient(Decoder.CoverageName, (value) => Coverage = value, out m_coverageClient);
            UpdateStatisticsClient(Decoder.AmountOfBadDataReceivedName, UpdateAmountOfBadDataReceived, out m_amountOfBadDataReceivedClient);
        }

        private static void UpdateStatisticsClient(string name, Action<double> callback, out WatchClient client)
        {
            client = string.IsNullOrEmpty(name) ? null : new WatchClient(name, callback);
        }

        private void AddToSubscribedStatisticsClients(WatchClient client)
        {
            // Clients are only recorded while a service exists, which keeps the list in step with
            // what was actually subscribed.
            if (client != null && m_statisticsWatchService != null)
            {
                m_subscribedStatisticsClients.Add(client);
            }
        }

        /// <summary>
        /// Updates the telemetry reception throughput.
        /// </summary>
        /// <param name="bytesPerSecond">The value in bytes / second.</param>
        private void UpdateTelemetryReceptionThroughput(double bytesPerSecond)
        {
            // NaN means the service has no value yet. Any other value is cast to long, which drops
            // the fractional part before formatting.
            TelemetryReceptionThroughput = double.IsNaN(bytesPerSecond) ? WatchResources.NoData : Bandwidth.Format((long)bytesPerSecond);
        }

        /// <summary>
        /// Updates the bad data received.
        /// </summary>
        /// <param name="bytes">The value in bytes.</param>
        private void UpdateAmountOfBadDataReceived(double bytes)
        {
            if (double.IsNaN(bytes))
            {
                AmountOfBadDataReceived = WatchResources.NoData;
            }
            else
            {
                // Would the reported figure be less than 1,000 kilo bytes?
                if (bytes < 1000)
                {
                    AmountOfBadDataReceived = string.Format(CultureInfo.CurrentCulture, WatchResources.AmountInBytes, bytes);
                }
                else
                {
                    // Convert the amount to kilobytes and round to an integer.
                    int amountInKilobytes = (int)((bytes + 500) / 1000);
                    // Would the reported figure be less than 10,000 kilo bytes?
                    if (amountInKilobytes < 10000)
                    {
                        // Show the amount in kilo bytes.
                        AmountOfBadDataReceived = string.Format(CultureInfo.CurrentCulture, WatchResources.AmountInKiloBytes, amountInKilobytes);
                    }
                    else
                    {
                        // Round up to remove the remainder of dividing by 1000 and show the amounr in mega bytes.
                        int amountInMegaBytes = (amountInKilobytes + 500) / 1000;
                        AmountOfBadDataReceived = string.Format(CultureInfo.CurrentCulture, WatchResources.AmountInMegaBytes, amountInMegaBytes);
                    }
                }
            }
        }


        protected override void OnIsEnabledChanged()
        {
            // Call the base class.
            base.OnIsEnabledChanged();

            // Update the commands.
            UpdateCommands();
        }


        protected override void UpdateConnectionStatus()
        {
            // Call the base class.
            base.UpdateConnectionStatus();

            // Update the device name.
            UpdateDeviceName();
        }

        #region IRadioDecodeEngineCallback
        void IRadioDecodeEngineCallback.OnServicesChanged(RadioDecodeEngine engine)
        {
            // Engine callbacks are marshalled onto the dispatcher thread. Because the queued
            // action can run after Dispose, it checks m_isDisposed before touching the watch
            // service.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                if (!m_isDisposed)
                {
                    lock (m_watchServiceLock)
                    {
                        // Clients must be unsubscribed from the old service before the field is
                        // replaced, because UnsubscribeStatisticsClients always calls the service
                        // currently held in m_statisticsWatchService.
                        UnsubscribeStatisticsClients();
                        m_statisticsWatchService = Decoder.StatisticsWatchService;
                        if (m_statisticsWatchService != null)
                        {
                            SubscribeStatisticsClients();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Subscribes the configured statistics clients to the watch service.
        /// </summary>
        private void SubscribeStatisticsClients()
        {
            if (m_statisticsWatchService != null)
            {
                AddToSubscribedStatisticsClients(m_amountOfBadDataReceivedClient);
                AddToSubscribedStatisticsClients(m_telemetryReceptionThroughputClient);
                AddToSubscribedStatisticsClients(m_receptionStatusClient);
                AddToSubscribedStatisticsClients(m_numberOfTelemetryPacketsClient);
                AddToSubscribedStatisticsClients(m_numberOfBadTelemetryPacketsClient);
                AddToSubscribedStatisticsClients(m_coverageClient);

                // Subscribe is only called when at least one channel has a name.
                if (m_subscribedStatisticsClients.Any())
                {
                    m_statisticsWatchService.Subscribe(m_subscribedStatisticsClients);
                }
            }
        }

        /// <summary>
        /// Unsubscribes the statistics channels from the selected channel watch service.
        /// </summary>
        private void UnsubscribeStatisticsClients()
        {
            // The list holds exactly the clients passed to Subscribe, so Unsubscribe receives the
            // same set. The list is cleared even when there is no service, so stale clients are
            // never carried over into the next subscription.
            if (m_statisticsWatchService != null && m_subscribedStatisticsClients.Any())
            {
                m_statisticsWatchService.Unsubscribe(m_subscribedStatisticsClients);
            }
            m_subscribedStatisticsClients.Clear();
        }

        void IRadioDecodeEngineCallback.OnStatisticsChannelNamesChanged(RadioDecodeEngine engine)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                if (!m_isDisposed)
                {
                    lock (m_watchServiceLock)
                    {
                        // Unsubscribing comes first so the old clients are removed from the
                        // service and the list is emptied. Only then are new clients created for
                        // the renamed channels and subscribed.
                        UnsubscribeStatisticsClients();
                        CreateStatisticsClients();
                        SubscribeStatisticsClients();
                    }

                    // The channel name properties read straight from the decoder, so bindings have
                    // to be told explicitly that they may have changed.
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ReceptionStatusName)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(CoverageName)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(NumberOfTelemetryPacketsName)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(TelemetryReceptionThroughputName)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(NumberOfBadTelemetryPacketsName)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(AmountOfBadDataReceivedName)));
                }
            });
        }

        void IRadioDecodeEngineCallback.OnIsDecodingDataChanged(RadioDecodeEngine engine)
        {
        }

        void IRadioDecodeEngineCallback.OnConnectedDeviceChanged(RadioDecodeEngine engine)
        {
            // UpdateDeviceName reads decoder state and sets a bound property, so it runs on the
            // dispatcher thread. It also checks for disposal itself.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(UpdateDeviceName));
        }

        void IRadioDecodeEngineCallback.OnSetupInformationChanged(RadioDecodeEngine engine)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                if (!m_isDisposed)
                {
                    // The setup properties read straight from the decoder, so a change has to be
                    // announced explicitly.
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SetupName)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SetupTime)));
                }
            });
        }

        void IRadioDecodeEngineCallback.OnLoggingInformationChanged(RadioDecodeEngine engine)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                // Command states are updated before the logging properties are announced, so bound
                // controls see states that match the new status.
                if (!m_isDisposed)
                {
                    UpdateCommands();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(LoggingStatus)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(LoggingFileName)));
                }
            });
        }
        #endregion
    }
}
