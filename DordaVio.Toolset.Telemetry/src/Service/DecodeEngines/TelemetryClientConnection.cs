namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using DordaVio.Diagnostics;
    using DordaVio.Sockets;
    using DordaVio.Toolset.Offload;
    using DordaVio.Toolset.PropertyDatabases;
    using DordaVio.Toolset.Telemetry.Service.Messages;

    #region TelemetryClientConnection

    /// <summary>
    /// <para>Represents a telemetry connection to a telemetry service that can also receive information.</para>
    /// </summary>
    internal sealed class TelemetryClientConnection : TelemetryConnection
    {
        #region Fields

        /// <summary>
        /// One connection serves a single server. All engines it creates share this endpoint,
        /// server name and source name.
        /// </summary>
        private readonly IPEndPoint m_server;
        private readonly String m_serverName;
        private readonly String m_sourceName;
        private readonly DecodeEngineCollection m_decodeEngines;
        private readonly IChannelDatabase m_channelDatabase;
        private readonly OffloadOptions m_offloadOptions;
        private readonly TelemetryOptions m_telemetryOptions;
        private readonly TelemetryService m_telemetryService;
        /// <summary>
        /// Maps each published radio name to its engine. It must be changed only together with
        /// m_decodeEngines so the two never disagree about which engines are live.
        /// </summary>
        private readonly Dictionary<String, RemoteRadioDecodeEngine> m_radios = new Dictionary<String, RemoteRadioDecodeEngine>();

        #endregion

        #region Construction

        /// <summary>
        /// sourceName is the only argument that is not checked for null.
        /// </summary>
        internal TelemetryClientConnection(IPEndPoint server, String serverName, String sourceName, 
            PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions,
            TelemetryOptions telemetryOptions, TelemetryService telemetryService, DecodeEngineCollection decodeEngines, bool isFirstConnectionAttempt) : 
            base(pcPrivateDataSetCache, String.Format(CultureInfo.InvariantCulture, "TelemetryClientConnection({0})", server), telemetryService, isFirstConnectionAttempt)
        {
            // Check the arguments.
            if (server == null) throw new ArgumentNullException("server");
            // These checks run after the base constructor, which receives the server through
            // string formatting before server itself is checked.
            if (String.IsNullOrEmpty(serverName)) throw new ArgumentNullException("serverName");
            if (channelDatabase == null) throw new ArgumentNullException("channelDatabase");
            if (offloadOptions == null) throw new ArgumentNullException("offloadOptions");
            if (telemetryOptions == null) throw new ArgumentNullException("telemetryOptions");
            if (telemetryService == null) throw new ArgumentNullException("telemetryService");
            if (decodeEngines == null) throw new ArgumentNullException("decodeEngines");

            // Set the local fields.
            m_server = server;
            m_serverName = serverName;
            m_sourceName = sourceName;
            m_channelDatabase = channelDatabase;
            m_offloadOptions = offloadOptions;
            m_telemetryOptions = telemetryOptions;
            m_telemetryService = telemetryService;
            m_decodeEngines = decodeEngines;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// <para>Releases the resources used by this <see cref="TelemetryClientConnection" />.</para>
        /// </summary>
        /// <param name="disposing">
        /// <para>If set to <c>true</c> will release both managed and unmanaged resources; otherwise 
        /// will release only unmanaged resources.</para>
        /// </param>
        protected override void Dispose(Boolean disposing)
        {
            // Is the engine being explicitly disposed of?
            if (disposing)
            {
                // Disconnect from the service.
                Disconnect();
            }

            // Invoke the base class' method.
            base.Dispose(disposing);
        }

        #endregion

        #region Internal Methods

        internal void Connect()
        {
            // Make the connection.
            Connect(m_server);
        }

        #endregion

        #region TelemetryConnection Overrides

        /// <summary>
        /// Reconciles the engines with the service's latest radio list. Radios that are still
        /// listed keep their existing engine, so their stream stays open. New names get a new
        /// engine, which starts connecting in its constructor. Names that are no longer listed are
        /// removed from the collection first and then disposed. A duplicate name in the list would
        /// make Add throw. An empty list removes every engine.
        /// </summary>
        protected override void OnHandlePublishRadios(IEnumerable<String> radios)
        {
            // Check the arguments.
            if (radios == null) throw new ArgumentNullException("radios");

            // Invoke the base class' method.
            base.OnHandlePublishRadios(radios);

            // Take a copy of the existing radios.
            var existingRadios = new Dictionary<String, RemoteRadioDecodeEngine>(m_radios);
            // Clear the list of radios.
            m_radios.Clear();

            // Create a list for new engines.
            var newEngines = new List<RemoteRadioDecodeEngine>();
            // Create new radio decode engines for the list of radios.
            foreach (var radio in radios)
            {
                // Was the radio already known about?
                if (existingRadios.ContainsKey(radio))
                {
                    // Add the existing radio engine into the collection of radios.
                    m_radios.Add(radio, existingRadios[radio]);
                    // Remove the radio from the collection of existing radios.
                    existingRadios.Remove(radio);
                }
                else
                {
                    // Create a decode engine.
                    var engine = new RemoteRadioDecodeEngine(radio, m_serverName, m_sourceName, m_server, PCPrivateCache,
                         m_channelDatabase, m_offloadOptions, m_telemetryOptions, m_telemetryService);
                    // Add the new radio engine into the collection of radios.
                    m_radios.Add(radio, engine);
                    // Remember the new engine.
                    newEngines.Add(engine);
                }
            }

            // Were there any new engines?
            if (newEngines.Any())
            {
                // Add them to the collection of engines.
                m_decodeEngines.AddRemoteRadios(newEngines);
            }

            // Were there any engines that have been removed?
            if (existingRadios.Any())
            {
                // Remove the engines from the collection of engines.
                m_decodeEngines.RemoveRemoteRadios(existingRadios.Values.ToList());
            }

            // Dispose of all existing radios.
            foreach (var engine in existingRadios.Values)
            {
                // Removed engines are disposed only after they leave the shared collection, so no
                // consumer is left holding a disposed engine.
                engine.Dispose();
            }

            // Write a message to the log.
            AddLogEntry(Severity.Information, "Received {0} radio(s)", m_radios.Count);
        }
        /// <summary>
        /// Subscriptions are queued once the link is up. Protocol version 1 asks for device ID
        /// mappings; later versions ask for device property mappings instead.
        /// </summary>
        protected override void OnConnected()
        {
            // Invoke the base class method.
            base.OnConnected();
            // Subscribe for telemetry.
            QueueMessage(new SubscribeTelemetryKeysMessage());
            // Subscribe for radios.
            QueueMessage(new SubscribeRadiosMessage());
            // Is the first protocol version active?
            if (this.ActiveProtocolVersion == 1u)
            {
                // Subscribe for device Id mappings.
                QueueMessage(new SubscribeDeviceIdMappingsMessage());
            }
            else
            {
                // Subscribe for device property mappings.
                QueueMessage(new SubscribeDevicePropertyMappingsMessage());
            }
        }
        /// <summary>
        /// Engines are cleaned up before the base handler runs. The service will publish the list
        /// again on reconnect, and every engine is then rebuilt.
        /// </summary>
        protected override void OnDisconnected()
        {
            // Clean up all the radios.
            CleanUpRadios();

            // Invoke the base class' method.
            base.OnDisconnected();
        }
        /// <summary>
        /// Properties for a radio with no engine are logged and then dropped. An empty property set
        /// throws instead of clearing the properties.
        /// </summary>
        protected override void OnHandlePublishRadioProperties(String radioName, IDictionary<String, String> properties)
        {
            // Check the arguments.
            if (String.IsNullOrEmpty(radioName)) throw new ArgumentNullException("radioName");
            if (properties == null) throw new ArgumentNullException("properties");
            if (properties.Any() == false) throw new ArgumentOutOfRangeException("properties");

            // Invoke the base class method.
            base.OnHandlePublishRadioProperties(radioName, properties);

            // Write a message to the log.
            AddLogEntry(Severity.Information, "Received {0} properties for radio '{1}'", properties.Count, radioName);

            // Can the radio be located?
            RemoteRadioDecodeEngine radio;
            if (m_radios.TryGetValue(radioName, out radio))
            {
                // Set the properties received from the telemetry service.
                radio.SetRemoteProperties(properties);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The engines are copied and the map is cleared before they are removed and disposed, so
        /// nothing reached from the removal or disposal sees half-cleaned state.
        /// </summary>
        private void CleanUpRadios()
        {
            // Are there any radios?
            if (m_radios.Any())
            {
                // Remember all the radios.
                var engines = m_radios.Values.ToList();
                // Clear and remove all the radios.
                m_radios.Clear();
                m_decodeEngines.RemoveRemoteRadios(engines);

                // Dispose all the decode engines.
                foreach (var engine in engines)
                {
                    engine.Dispose();
                }
            }
        }

        #endregion
    }

    #endregion
}
