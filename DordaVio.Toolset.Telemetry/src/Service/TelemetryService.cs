using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Gathers live telemetry: it keeps a decode engine for each source of the telemetry options,
    /// and for each connected device (a dummy radio, and a connected PC radio where the device
    /// offers one); it serves other toolsets the radios' data (when the options make it a telemetry
    /// server) and serves data analysis clients the outings' data; and it keeps the device
    /// property mappings the toolsets share.
    /// </summary>
    public sealed class TelemetryService : IDisposable, IListeningSocketNotifications, ITelemetryConnectionCallback, ISocketNotifications
    {
        private const string s_logSource = "Telemetry Service";
        private const uint s_connectedPCTelemetryTimeoutMs = 5000;
        private static readonly TimeSpan s_connectedPCRequestInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Shared by all services, so outings found by key are changed under one lock.
        /// </summary>
        private static readonly object s_outingSettingsLock = new object();

        private readonly PCPrivateDataSetCache m_pcPrivateDataSetCache;
        private readonly IChannelDatabase m_channelDatabase;
        private readonly TelemetryOptions m_telemetryOptions;
        private readonly OffloadOptions m_offloadOptions;

        private readonly object m_serversLock = new object();
        private ListeningSocket m_toolsetServer;
        private TelemetryServer m_dataAnalysisServer;
        private int m_nextProviderNumber = 1;

        private readonly object m_connectionsLock = new object();
        private readonly List<TelemetryServerConnection> m_connections = new List<TelemetryServerConnection>();

        private readonly object m_outingsLock = new object();
        private readonly List<TelemetryOuting> m_outings = new List<TelemetryOuting>();

        private readonly object m_devicesLock = new object();
        private readonly Dictionary<IDevice, DeviceEngines> m_devices = new Dictionary<IDevice, DeviceEngines>();
        private UdpSocket m_connectedPCSocket;
        private Timer m_connectedPCTimer;
        private readonly byte[] m_connectedPCBuffer = new byte[1024];

        private readonly object m_mappingsLock = new object();
        private readonly List<DevicePropertiesMapping> m_mappings = new List<DevicePropertiesMapping>();

        private readonly object m_callbacksLock = new object();
        private readonly List<ITelemetryServiceCallback> m_callbacks = new List<ITelemetryServiceCallback>();

        private TelemetryServiceStatus m_status = TelemetryServiceStatus.Stopped;
        private bool m_isDisposed;

        public TelemetryService(PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, TelemetryOptions telemetryOptions, OffloadOptions offloadOptions, IDeviceCategoryCache deviceCategoryCache)
        {
            m_pcPrivateDataSetCache = pcPrivateDataSetCache ?? throw new ArgumentNullException(nameof(pcPrivateDataSetCache));
            m_channelDatabase = channelDatabase ?? throw new ArgumentNullException(nameof(channelDatabase));
            m_telemetryOptions = telemetryOptions ?? throw new ArgumentNullException(nameof(telemetryOptions));
            m_offloadOptions = offloadOptions ?? throw new ArgumentNullException(nameof(offloadOptions));
            DeviceCategoryCache = deviceCategoryCache ?? throw new ArgumentNullException(nameof(deviceCategoryCache));

            StartServers();

            DecodeEngines = new DecodeEngineCollection(this, m_telemetryOptions, m_pcPrivateDataSetCache, m_channelDatabase, m_offloadOptions);

            m_telemetryOptions.IsTelemetryServerChanged += m_telemetryOptions_ServersChanged;
            m_telemetryOptions.ToolsetClientsPortChanged += m_telemetryOptions_ServersChanged;
            m_telemetryOptions.DataAnalysisClientsPortChanged += m_telemetryOptions_ServersChanged;
            m_telemetryOptions.IsConnectedPCTelemetryEnabledChanged += m_telemetryOptions_IsConnectedPCTelemetryEnabledChanged;
        }

        #region Properties

        /// <summary>
        /// Gets the decode engines of the sources, the connected devices and the radios of
        /// toolset servers.
        /// </summary>
        public DecodeEngineCollection DecodeEngines { get; }

        public IDeviceCategoryCache DeviceCategoryCache { get; }

        /// <summary>
        /// Gets or sets the manager of the devices the toolset communicates with.
        /// </summary>
        public ICommsManager CommsManager { get; set; }

        public TelemetryServiceStatus Status => m_status;

        public event EventHandler StatusChanged;

        /// <summary>
        /// Gets the toolsets connected to this one as a telemetry server.
        /// </summary>
        public IEnumerable<TelemetryServerConnection> ToolsetClients
        {
            get
            {
                lock (m_connectionsLock)
                    return m_connections.ToList();
            }
        }

        /// <summary>
        /// Gets the data analysis clients connected to this toolset.
        /// </summary>
        public IEnumerable<TelemetryConnectionInformation> DataAnalysisClients
        {
            get
            {
                lock (m_serversLock)
                    return m_dataAnalysisServer == null ? new List<TelemetryConnectionInformation>() : m_dataAnalysisServer.Connections.ToList();
            }
        }

        /// <summary>
        /// Gets copies of the device property mappings.
        /// </summary>
        public IEnumerable<DevicePropertiesMapping> DevicePropertiesMappings
        {
            get
            {
                lock (m_mappingsLock)
                    return m_mappings.Select(mapping => mapping.Clone()).ToList();
            }
        }

        public event EventHandler DevicePropertiesMappingsChanged;

        #endregion

        #region Methods

        public void Subscribe(ITelemetryServiceCallback callback)
        {
            lock (m_callbacksLock)
                m_callbacks.Add(callback ?? throw new ArgumentNullException(nameof(callback)));
        }

        public void Unsubscribe(ITelemetryServiceCallback callback)
        {
            lock (m_callbacksLock)
                m_callbacks.Remove(callback);
        }

        /// <summary>
        /// Takes device property mappings: each replaces the one of the same device unless that
        /// one was updated later.
        /// </summary>
        public void UpdateDevicePropertiesMappings(IEnumerable<DevicePropertiesMapping> mappings)
        {
            if (mappings == null)
                throw new ArgumentNullException(nameof(mappings));

            bool changed = false;

            lock (m_mappingsLock)
            {
                foreach (DevicePropertiesMapping mapping in mappings)
                {
                    int index = m_mappings.FindIndex(m => m.DeviceType == mapping.DeviceType && m.SerialNumber == mapping.SerialNumber);
                    if (index < 0)
                    {
                        m_mappings.Add(mapping.Clone());
                        changed = true;
                    }
                    else if (m_mappings[index].LastUpdateTime < mapping.LastUpdateTime)
                    {
                        m_mappings[index] = mapping.Clone();
                        changed = true;
                    }
                }
            }

            if (changed)
                DevicePropertiesMappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds the decode engines of a device: a dummy radio, and a connected PC radio when the
        /// device offers connected PC telemetry and it is enabled.
        /// </summary>
        public void AddDevice(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            var engines = new DeviceEngines();

            lock (m_devicesLock)
            {
                if (m_devices.ContainsKey(device))
                    return;

                m_devices.Add(device, engines);
            }

            engines.Dummy = new DummyDecodeEngine(device, new DummyRadio(device.GetShortId(null)), m_pcPrivateDataSetCache, m_channelDatabase, m_offloadOptions, m_telemetryOptions, this);
            DecodeEngines.AddDummyRadio(engines.Dummy);
            UpdateConnectedPCEngine(device, engines);

            if (device is INotifyPropertyChanged notifyingDevice)
                notifyingDevice.PropertyChanged += device_PropertyChanged;
        }

        public void RemoveDevice(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            DeviceEngines engines;

            lock (m_devicesLock)
            {
                if (!m_devices.TryGetValue(device, out engines))
                    return;

                m_devices.Remove(device);
            }

            if (device is INotifyPropertyChanged notifyingDevice)
                notifyingDevice.PropertyChanged -= device_PropertyChanged;

            if (engines.ConnectedPC != null)
                DecodeEngines.RemoveConnectedPCRadio(engines.ConnectedPC);

            DecodeEngines.RemoveDummyRadio(engines.Dummy);
        }

        /// <summary>
        /// Gets the lock under which outings' settings change; one lock serves all services.
        /// </summary>
        internal object GetOutingSettingsLock() => s_outingSettingsLock;

        /// <summary>
        /// Serves a decoded outing to data analysis clients.
        /// </summary>
        internal void AddOuting(TelemetryOuting outing)
        {
            lock (m_outingsLock)
            {
                if (m_outings.Contains(outing))
                    return;

                m_outings.Add(outing);
            }

            TelemetryProvider provider = null;
            lock (m_serversLock)
            {
                if (m_dataAnalysisServer != null)
                {
                    string name = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", outing.DeviceName, m_nextProviderNumber++);
                    provider = m_dataAnalysisServer.AddProvider(name, new Dictionary<string, string>());
                }
            }

            if (provider != null)
                outing.DataAnalysisProvider = provider;
        }

        internal void RemoveOuting(TelemetryOuting outing)
        {
            lock (m_outingsLock)
                m_outings.Remove(outing);
        }

        /// <summary>
        /// Takes a toolset client off the service's list; false when it was not on it.
        /// </summary>
        internal bool RemoveConnection(TelemetryServerConnection connection)
        {
            bool removed;

            lock (m_connectionsLock)
                removed = m_connections.Remove(connection);

            if (removed)
            {
                connection.Unsubscribe(this);
                OnConnectionsChanged();
            }

            return removed;
        }

        public void Dispose()
        {
            if (m_isDisposed)
                return;

            m_isDisposed = true;

            m_telemetryOptions.IsTelemetryServerChanged -= m_telemetryOptions_ServersChanged;
            m_telemetryOptions.ToolsetClientsPortChanged -= m_telemetryOptions_ServersChanged;
            m_telemetryOptions.DataAnalysisClientsPortChanged -= m_telemetryOptions_ServersChanged;
            m_telemetryOptions.IsConnectedPCTelemetryEnabledChanged -= m_telemetryOptions_IsConnectedPCTelemetryEnabledChanged;

            foreach (IDevice device in m_devices.Keys.ToList())
                RemoveDevice(device);

            StopServers();

            foreach (DecodeEngine engine in DecodeEngines)
                engine.Shutdown();

            DecodeEngines.Dispose();

            lock (m_devicesLock)
            {
                m_connectedPCTimer?.Dispose();
                m_connectedPCTimer = null;
                m_connectedPCSocket?.Dispose();
                m_connectedPCSocket = null;
            }

            UpdateStatus(TelemetryServiceStatus.Stopped);
        }

        #endregion

        #region Servers

        private void StartServers()
        {
            UpdateStatus(TelemetryServiceStatus.Starting);

            bool toolsetServerWanted = m_telemetryOptions.IsTelemetryServer;
            bool dataAnalysisServerWanted = m_telemetryOptions.DataAnalysisClientsPort > 0;
            bool toolsetServerRunning = false;
            bool dataAnalysisServerRunning = false;

            lock (m_serversLock)
            {
                if (toolsetServerWanted)
                {
                    var server = new ListeningSocket(this, "Toolset telemetry server");
                    try
                    {
                        server.Listen(new IPEndPoint(IPAddress.Any, m_telemetryOptions.ToolsetClientsPort));
                        m_toolsetServer = server;
                        toolsetServerRunning = true;
                        Log.Add(Severity.Information, s_logSource, "Serving toolsets on port {0}", m_telemetryOptions.ToolsetClientsPort);
                    }
                    catch (SocketException e)
                    {
                        server.Dispose();
                        Log.Add(Severity.Error, s_logSource, "Failed to serve toolsets on port {0}: {1}", m_telemetryOptions.ToolsetClientsPort, e.Message);
                    }
                }

                if (dataAnalysisServerWanted)
                {
                    m_dataAnalysisServer = new TelemetryServer(m_telemetryOptions.DataAnalysisClientsPort);
                    m_dataAnalysisServer.ConnectionAdded += m_dataAnalysisServer_ConnectionsChanged;
                    m_dataAnalysisServer.ConnectionRemoved += m_dataAnalysisServer_ConnectionsChanged;
                    dataAnalysisServerRunning = true;
                }
            }

            TelemetryServiceStatus status;
            if (toolsetServerRunning == toolsetServerWanted && dataAnalysisServerRunning == dataAnalysisServerWanted)
                status = TelemetryServiceStatus.Running;
            else if (toolsetServerRunning)
                status = TelemetryServiceStatus.RunningToolsetServerOnly;
            else if (dataAnalysisServerRunning)
                status = TelemetryServiceStatus.RunningDataAnalysisServerOnly;
            else
                status = TelemetryServiceStatus.FailedToStart;

            UpdateStatus(status);
        }

        private void StopServers()
        {
            UpdateStatus(TelemetryServiceStatus.Stopping);

            lock (m_serversLock)
            {
                if (m_toolsetServer != null)
                {
                    m_toolsetServer.Dispose();
                    m_toolsetServer = null;
                }

                if (m_dataAnalysisServer != null)
                {
                    m_dataAnalysisServer.ConnectionAdded -= m_dataAnalysisServer_ConnectionsChanged;
                    m_dataAnalysisServer.ConnectionRemoved -= m_dataAnalysisServer_ConnectionsChanged;
                    m_dataAnalysisServer.Dispose();
                    m_dataAnalysisServer = null;
                }
            }

            List<TelemetryServerConnection> connections;
            lock (m_connectionsLock)
            {
                connections = m_connections.ToList();
                m_connections.Clear();
            }

            foreach (TelemetryServerConnection connection in connections)
            {
                connection.Unsubscribe(this);
                connection.Dispose();
            }

            if (connections.Any())
                OnConnectionsChanged();

            UpdateStatus(TelemetryServiceStatus.Stopped);
        }

        private void m_telemetryOptions_ServersChanged(object sender, EventArgs e)
        {
            StopServers();
            StartServers();
        }

        private void UpdateStatus(TelemetryServiceStatus status)
        {
            if (m_status != status)
            {
                m_status = status;
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnConnectionsChanged()
        {
            List<ITelemetryServiceCallback> callbacks;
            lock (m_callbacksLock)
                callbacks = m_callbacks.ToList();

            foreach (ITelemetryServiceCallback callback in callbacks)
                callback.ConnectionsChanged(this);
        }

        private void m_dataAnalysisServer_ConnectionsChanged(object sender, TelemetryConnectionEventArgs e)
        {
            OnConnectionsChanged();
        }

        void IListeningSocketNotifications.OnAccept(object sender)
        {
            var listeningSocket = (ListeningSocket)sender;
            var connection = new TelemetryServerConnection(listeningSocket, m_pcPrivateDataSetCache, this);

            lock (m_connectionsLock)
                m_connections.Add(connection);

            connection.Subscribe(this);
            OnConnectionsChanged();
        }

        void ITelemetryConnectionCallback.OnConnected(TelemetryConnection connection)
        {
        }

        void ITelemetryConnectionCallback.OnDisconnected(TelemetryConnection connection)
        {
            DropConnection(connection);
        }

        void ITelemetryConnectionCallback.OnConnectionFailed(TelemetryConnection connection)
        {
            DropConnection(connection);
        }

        void ITelemetryConnectionCallback.OnProtocolMismatch(TelemetryConnection connection)
        {
            DropConnection(connection);
        }

        void ITelemetryConnectionCallback.OnProtocolVersionMismatch(TelemetryConnection connection)
        {
            DropConnection(connection);
        }

        /// <summary>
        /// A toolset client that is no longer served is removed and closed (once it has become a
        /// radio's data connection, the radio owns it).
        /// </summary>
        private void DropConnection(TelemetryConnection connection)
        {
            var serverConnection = connection as TelemetryServerConnection;
            if (serverConnection != null && RemoveConnection(serverConnection))
                ThreadPool.QueueUserWorkItem(state => serverConnection.Dispose());
        }

        #endregion

        #region Devices

        private void device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var device = (IDevice)sender;
            DeviceEngines engines;

            lock (m_devicesLock)
            {
                if (!m_devices.TryGetValue(device, out engines))
                    return;
            }

            engines.Dummy.Update();
            UpdateConnectedPCEngine(device, engines);
        }

        private void m_telemetryOptions_IsConnectedPCTelemetryEnabledChanged(object sender, EventArgs e)
        {
            List<KeyValuePair<IDevice, DeviceEngines>> devices;
            lock (m_devicesLock)
                devices = m_devices.ToList();

            foreach (KeyValuePair<IDevice, DeviceEngines> pair in devices)
                UpdateConnectedPCEngine(pair.Key, pair.Value);
        }

        /// <summary>
        /// Adds, updates or removes the connected PC radio of a device, as the device and the
        /// options now call for.
        /// </summary>
        private void UpdateConnectedPCEngine(IDevice device, DeviceEngines engines)
        {
            bool wanted = m_telemetryOptions.IsConnectedPCTelemetryEnabled && device.IsConnected && device.ConnectedPCTelemetryRequestPort != 0 && device.NetworkAddress != null;

            if (wanted && engines.ConnectedPC == null)
            {
                var radio = new UdpEthernetRadio(device.GetShortId(null), device.NetworkAddress);
                engines.ConnectedPC = new ConnectedPCDecodeEngine(device, radio, m_pcPrivateDataSetCache, m_channelDatabase, m_offloadOptions, m_telemetryOptions, this, s_connectedPCTelemetryTimeoutMs);
                DecodeEngines.AddConnectedPCRadio(engines.ConnectedPC);
                StartConnectedPCRequests();
            }
            else if (wanted)
            {
                engines.ConnectedPC.Update();
            }
            else if (engines.ConnectedPC != null)
            {
                DecodeEngines.RemoveConnectedPCRadio(engines.ConnectedPC);
                engines.ConnectedPC = null;
            }
        }

        private void StartConnectedPCRequests()
        {
            lock (m_devicesLock)
            {
                if (m_connectedPCSocket == null)
                {
                    m_connectedPCSocket = new UdpSocket(this, -1, "Connected PC telemetry requests");
                    m_connectedPCSocket.Initialize(new IPEndPoint(IPAddress.Any, 0), false, false);
                    m_connectedPCTimer = new Timer(SendConnectedPCRequests, null, TimeSpan.Zero, s_connectedPCRequestInterval);
                }
            }
        }

        /// <summary>
        /// Asks each device with a connected PC radio to keep sending it telemetry.
        /// </summary>
        private unsafe void SendConnectedPCRequests(object state)
        {
            List<ConnectedPCDecodeEngine> engines;
            lock (m_devicesLock)
                engines = m_devices.Values.Where(e => e.ConnectedPC != null).Select(e => e.ConnectedPC).ToList();

            foreach (ConnectedPCDecodeEngine engine in engines)
            {
                byte[] request = engine.GetConnectedPCRequest();
                UdpSocket socket = m_connectedPCSocket;
                if (request != null && socket != null && engine.RequestEndPoint != null)
                {
                    fixed (byte* buffer = &request[0])
                        socket.Write(buffer, 0, request.Length, engine.RequestEndPoint);
                }
            }
        }

        unsafe void ISocketNotifications.OnRead(object sender)
        {
            int count;
            do
            {
                IPEndPoint endPoint;
                fixed (byte* buffer = &m_connectedPCBuffer[0])
                    count = m_connectedPCSocket.Read(buffer, 0, m_connectedPCBuffer.Length, out endPoint);

                if (count > 0)
                {
                    ConnectedPCDecodeEngine engine;
                    lock (m_devicesLock)
                        engine = m_devices.Values.Select(e => e.ConnectedPC).FirstOrDefault(e => e != null && endPoint.Equals(e.RequestEndPoint));

                    engine?.ProcessConnectedPCResponse(m_connectedPCBuffer, count);
                }
            }
            while (count > 0);
        }

        void ISocketNotifications.OnConnect(object sender)
        {
        }

        void ISocketNotifications.OnConnectFailed(object sender, SocketException exception)
        {
        }

        void ISocketNotifications.OnDisconnect(object sender)
        {
        }

        void ISocketNotifications.OnWrite(object sender)
        {
        }

        void ISocketNotifications.OnTimeout(object sender)
        {
        }

        private sealed class DeviceEngines
        {
            public DummyDecodeEngine Dummy;
            public ConnectedPCDecodeEngine ConnectedPC;
        }

        #endregion
    }
}
