using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Lifetime;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.PropertyDatabases;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// The watch service of an <see cref="EthernetDevice"/>: it hands each client to the device's
    /// own watch (over Ethernet) while the device is connected, and to the watch of the device's
    /// telemetry (e.g. a radio decode engine) when it is not, or when the channel is one that
    /// connected PC telemetry carries. A device known only by its telemetry has no watch of its own.
    /// </summary>
    internal sealed class DeviceWatchService : MarshalByRefObject, IWatchService, IDisposable
    {
        private readonly object m_syncObject = new object();
        private readonly List<IWatchClient> m_clients = new List<IWatchClient>();
        private readonly Dictionary<IWatchClient, IWatchService> m_routes = new Dictionary<IWatchClient, IWatchService>();
        private EthernetWatchService m_deviceWatchService;
        private CommonChannelsDataSet m_commonChannels;
        private IWatchService m_telemetryWatchService;
        private bool m_isConnected;

        /// <summary>
        /// Initialises the watch service of a device found on the network.
        /// </summary>
        public DeviceWatchService(bool isConnectedPCTelemetrySupported, IPEndPoint endPoint, IDataSetStore pcPrivateStore, IChannelDatabase channelDatabase, DeviceKey deviceKey, bool isLittleEndian)
        {
            m_deviceWatchService = new EthernetWatchService(isConnectedPCTelemetrySupported, endPoint, pcPrivateStore, deviceKey, isLittleEndian)
            {
                TelemetryChannels = new List<string>()
            };
        }

        /// <summary>
        /// Initialises the watch service of a device known only by its telemetry.
        /// </summary>
        public DeviceWatchService(IDataSetStore pcPrivateStore, IChannelDatabase channelDatabase)
        {
            m_commonChannels = new CommonChannelsDataSet(pcPrivateStore);
        }

        /// <summary>
        /// Gets or sets the watch service of the device's telemetry, or <c>null</c>.
        /// </summary>
        public IWatchService TelemetryWatchService
        {
            get { return m_telemetryWatchService; }
            set
            {
                if (m_telemetryWatchService != value)
                {
                    m_telemetryWatchService = value;
                    if (m_deviceWatchService != null)
                    {
                        m_deviceWatchService.TelemetryChannels = value == null ? new List<string>() : value.AvailableChannels.Keys.ToList();
                    }
                    Reroute();
                }
            }
        }

        /// <summary>
        /// Gets the bit fields of the device's own watch, or else of its telemetry's (none when it has neither).
        /// </summary>
        public IDictionary<string, BitField[]> BitFields => m_deviceWatchService?.BitFields ?? m_telemetryWatchService?.BitFields ?? new Dictionary<string, BitField[]>();

        /// <summary>
        /// Sets whether connected PC telemetry carries the telemetry channels.
        /// </summary>
        public bool IsConnectedPCTelemetrySupported
        {
            set
            {
                if (m_deviceWatchService != null)
                {
                    m_deviceWatchService.IsConnectedPCTelemetrySupported = value;
                    Reroute();
                }
            }
        }

        /// <summary>
        /// Forgets the channels the telemetry carried (the setup is changing).
        /// </summary>
        public void ClearTelemetryChannels()
        {
            if (m_deviceWatchService != null)
            {
                m_deviceWatchService.TelemetryChannels = new List<string>();
                Reroute();
            }
        }

        /// <summary>
        /// Starts watching the device (it is connected).
        /// </summary>
        public void Connect()
        {
            if (m_deviceWatchService != null)
            {
                m_deviceWatchService.Connect();
                m_isConnected = true;
                Reroute();
            }
        }

        /// <summary>
        /// Stops watching the device (it is no longer connected).
        /// </summary>
        public void Disconnect()
        {
            if (m_deviceWatchService != null)
            {
                m_deviceWatchService.Disconnect();
                m_isConnected = false;
                Reroute();
            }
        }

        public void Subscribe(IEnumerable<IWatchClient> clients)
        {
            if (clients == null)
            {
                throw new ArgumentNullException(nameof(clients));
            }

            lock (m_syncObject)
            {
                foreach (IWatchClient client in clients.Where(c => !m_clients.Contains(c)))
                {
                    m_clients.Add(client);
                    Route(client);
                }
            }
        }

        public void Unsubscribe(IEnumerable<IWatchClient> clients)
        {
            if (clients == null)
            {
                throw new ArgumentNullException(nameof(clients));
            }

            lock (m_syncObject)
            {
                foreach (IWatchClient client in clients.ToList())
                {
                    m_clients.Remove(client);
                    Unroute(client);
                }
            }
        }

        public IDictionary<string, IChannelInformation> AvailableChannels
        {
            get
            {
                var channels = new Dictionary<string, IChannelInformation>();
                foreach (IWatchService service in new IWatchService[] { m_deviceWatchService, m_telemetryWatchService }.Where(s => s != null))
                {
                    foreach (KeyValuePair<string, IChannelInformation> pair in service.AvailableChannels.Where(p => !channels.ContainsKey(p.Key)))
                    {
                        channels.Add(pair.Key, pair.Value);
                    }
                }
                return channels;
            }
        }

        public string GetCommonChannelName(CommonChannel commonChannel)
        {
            if (m_deviceWatchService != null)
            {
                return ((IWatchService)m_deviceWatchService).GetCommonChannelName(commonChannel);
            }
            return m_commonChannels?[commonChannel];
        }

        /// <summary>
        /// Opens a change scope on each watch the clients are handed to; the watch lists are
        /// updated once the scope is disposed.
        /// </summary>
        public IDisposable GetChangeScope()
        {
            var scopes = new IWatchService[] { m_deviceWatchService, m_telemetryWatchService }
                .Where(s => s != null)
                .Select(s => s.GetChangeScope())
                .ToList();
            return new ChangeScope(() => scopes.ForEach(scope => scope.Dispose()));
        }

        ILease IMarshalByRefObject.GetLifetimeServiceAsILease()
        {
            return GetLifetimeService() as ILease;
        }

        public void Dispose()
        {
            lock (m_syncObject)
            {
                foreach (IWatchClient client in m_clients)
                {
                    Unroute(client);
                }
                m_clients.Clear();
            }

            m_telemetryWatchService = null;
            if (m_deviceWatchService != null)
            {
                m_deviceWatchService.Dispose();
                m_deviceWatchService = null;
            }
            if (m_commonChannels != null)
            {
                m_commonChannels.Dispose();
                m_commonChannels = null;
            }
        }

        /// <summary>
        /// The watch a client is handed to, or <c>null</c> when none can serve it now.
        /// </summary>
        private IWatchService SelectService(IWatchClient client)
        {
            if (m_deviceWatchService == null)
            {
                return m_telemetryWatchService;
            }
            if (m_telemetryWatchService != null
                && (!m_isConnected || (m_deviceWatchService.IsConnectedPCTelemetrySupported && m_deviceWatchService.TelemetryChannels.Contains(client.ChannelName))))
            {
                return m_telemetryWatchService;
            }
            return m_isConnected ? m_deviceWatchService : null;
        }

        private void Route(IWatchClient client)
        {
            IWatchService service = SelectService(client);
            if (service != null)
            {
                using (service.GetChangeScope())
                {
                    service.Subscribe(new[] { client });
                }
                m_routes[client] = service;
            }
        }

        private void Unroute(IWatchClient client)
        {
            if (m_routes.TryGetValue(client, out IWatchService service))
            {
                m_routes.Remove(client);
                using (service.GetChangeScope())
                {
                    service.Unsubscribe(new[] { client });
                }
            }
        }

        /// <summary>
        /// Hands each client again to the watch that should serve it now.
        /// </summary>
        private void Reroute()
        {
            lock (m_syncObject)
            {
                foreach (IWatchClient client in m_clients)
                {
                    m_routes.TryGetValue(client, out IWatchService current);
                    if (current != SelectService(client))
                    {
                        Unroute(client);
                        Route(client);
                    }
                }
            }
        }
    }
}
