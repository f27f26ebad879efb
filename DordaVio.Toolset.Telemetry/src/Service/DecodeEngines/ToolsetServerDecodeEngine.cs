using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Provides a decode engine which connects to a Toolset server.
    /// </summary>
    public sealed class ToolsetServerDecodeEngine
        : DecodeEngine,
        ITelemetryConnectionCallback
    {
        // log source
        private const string s_logSource = "ToolsetServerDecodeEngine";

        // our source
        private readonly ToolsetServerSource m_serverSource;
        // whether we've reported errors with the source or not
        private bool m_reportedSourceErrors;

        // decode engines
        private readonly DecodeEngineCollection m_decodeEngines;
        // database of channels
        private readonly IChannelDatabase m_channelDatabase;
        // fields relevant to offloading
        private readonly OffloadOptions m_offloadOptions;
        /// <summary>
        /// Options and service are held only to be handed to each new TelemetryClientConnection
        /// that Start creates.
        /// </summary>
        private readonly TelemetryOptions m_telemetryOptions;
        private readonly TelemetryService m_telemetryService;

        // lock to allow us to synchronize connection with shutdown
        private readonly object m_connectionLock = new object();
        // the connection status
        private ClientToServerConnectionStatus m_serverConnectionStatus;
        // the connection
        private TelemetryClientConnection m_connection;
        // whether this is the first connection attempt for the current address
        private bool m_isFirstConnectionAttempt = true;

        /// <summary>
        /// Constructs a <see cref="ToolsetServerDecodeEngine"/> object.
        /// </summary>
        /// <param name="source">The server source.</param>
        /// <param name="pcPrivateDataSetCache">The private data set cache.</param>
        /// <param name="channelDatabase">The database of channels.</param>
        /// <param name="offloadOptions">Offload settings.</param>
        /// <param name="telemetryOptions">Telemetry options.</param>
        /// <param name="telemetryService">The telemetry service.</param>
        /// <param name="decodeEngines">The decode engines.</param>
        internal ToolsetServerDecodeEngine(ToolsetServerSource source, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService, DecodeEngineCollection decodeEngines)
            : base(source, pcPrivateDataSetCache)
        {
            if (channelDatabase == null)
            {
                throw new ArgumentNullException("channelDatabase");
            }
            if (offloadOptions == null)
            {
                throw new ArgumentNullException(nameof(offloadOptions));
            }
            if (telemetryOptions == null)
            {
                throw new ArgumentNullException("telemetryOptions");
            }
            if (telemetryService == null)
            {
                throw new ArgumentNullException(nameof(telemetryService));
            }
            if (decodeEngines == null)
            {
                throw new ArgumentNullException(nameof(decodeEngines));
            }

            // The base constructor has already received source, so it is not checked for null
            // here; a null source would fail at the event subscriptions below.
            m_serverSource = source;
            m_channelDatabase = channelDatabase;
            m_offloadOptions = offloadOptions;
            m_telemetryOptions = telemetryOptions;
            m_decodeEngines = decodeEngines;
            m_telemetryService = telemetryService;

            // Either settings change tears down the current connection and builds a new one
            // through Restart.
            m_serverSource.AddressChanged += m_serverSource_AddressChanged;
            m_serverSource.PortChanged += m_serverSource_PortChanged;

            // Setup the connection
            Start();
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        /// <param name="disposing">Whether we are disposing or not.</param>
        protected override void Dispose(bool disposing)
        {
            // IsDisposed guards the unsubscription so a second Dispose call does not detach
            // handlers twice; Stop still runs each time and tolerates a null connection.
            if (disposing)
            {
                // Remove event handlers
                if (!IsDisposed)
                {
                    m_serverSource.AddressChanged -= m_serverSource_AddressChanged;
                    m_serverSource.PortChanged -= m_serverSource_PortChanged;
                }

                // close the connection
                Stop();
            }

            // Always call the base class
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the name of the connected server.
        /// </summary>
        public string ServerName
        {
            // ServerName is copied from Source.Name on every Start, so ServerNameChanged fires
            // only when a restart sees a different name.
            get { return m_serverName; }
            private set
            {
                if (m_serverName != value)
                {
                    m_serverName = value;
                    OnServerNameChanged(EventArgs.Empty);
                }
            }
        }
        private string m_serverName;

        /// <summary>
        /// Raised when the <see cref="ServerName"/> property changes.
        /// </summary>
        public event EventHandler ServerNameChanged;

        private void OnServerNameChanged(EventArgs e)
        {
            ServerNameChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Gets the connection status.
        /// </summary>
        public ClientToServerConnectionStatus ServerConnectionStatus
        {
            get { return m_serverConnectionStatus; }
            private set
            {
                if (m_serverConnectionStatus != value)
                {
                    m_serverConnectionStatus = value;
                    OnServerConnectionStatusChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raised when the <see cref="ServerConnectionStatus"/> property changes.
        /// </summary>
        public event EventHandler ServerConnectionStatusChanged;

        private void OnServerConnectionStatusChanged(EventArgs args)
        {
            ServerConnectionStatusChanged?.Invoke(this, args);
        }

        // the name of this server and location
        private string m_serverNameAndLocation;

        // Starts the decode engine (or restarts it should it be running)
        private void Start()
        {
            // The name and the formatted location are built before the enabled check, so the log
            // text and source name stay current even while disabled.
            this.ServerName = this.Source.Name;

            string sourceName = string.Format(CultureInfo.InvariantCulture,
                Resources.EthernetSourceNameTemplate,
                m_serverSource.Location, m_serverSource.Port);

            // Log
            m_serverNameAndLocation = string.Format(CultureInfo.InvariantCulture, "'{0}' {1}", ServerName, sourceName);

            // Each failure branch logs only while m_reportedSourceErrors is false, so a
            // misconfigured or unresolvable server is reported once until a setting changes or a
            // later Start resolves it.
            if (IsEnabled)
            {
                // Validate properties
                if (!string.IsNullOrEmpty(m_serverSource.Location) && m_serverSource.Port > 0)
                {
                    // Resolve IP
                    IPAddress ipAddress = m_serverSource.Address;

                    // Report found IP
                    if (ipAddress != IPAddress.None)
                    {
                        // Log source found again, if required
                        if (m_reportedSourceErrors)
                        {
                            // Resolution succeeded after an earlier reported failure, so the
                            // recovery is logged once and the flag cleared.
                            m_reportedSourceErrors = false;
                            Log.Add(Severity.Information, s_logSource, "Resolved server \"{0}\" as {1}", m_serverSource.Location, ipAddress);
                        }

                        // Update the status
                        UpdateConnectionStatus(ClientToServerConnectionStatus.Connecting);

                        // Log
                        if (m_isFirstConnectionAttempt)
                        {
                            // Connect attempts after the first for the same address are not
                            // logged, which keeps repeated retries out of the log.
                            Log.Add(Severity.Information, s_logSource, "Connecting to: {0}", m_serverNameAndLocation);
                        }

                        // Setup the connection
                        lock (m_connectionLock)
                        {
                            // The connection is created and subscribed inside the lock so Stop,
                            // which takes the same lock, never sees a half-built connection.
                            m_connection = new TelemetryClientConnection(new IPEndPoint(ipAddress, m_serverSource.Port), ServerName, sourceName,
                                this.PCPrivateDataSetCache, m_channelDatabase, m_offloadOptions, m_telemetryOptions, m_telemetryService,
                                m_decodeEngines, m_isFirstConnectionAttempt);
                            m_connection.Subscribe(this);
                            m_connection.Connect();
                        }
                        // Cleared after the attempt so later restarts for the same address are
                        // quiet; OnConnected, address, port and enable changes set it back to
                        // true.
                        m_isFirstConnectionAttempt = false;
                    }
                    else if (!m_reportedSourceErrors)
                    {
                        // The address could not be resolved; the status goes to
                        // UnableToContactServer, which UpdateConnectionStatus then holds against
                        // Connecting and Disconnecting updates.
                        m_reportedSourceErrors = true;
                        Log.Add(Severity.Error, s_logSource, "Failed to resolve server \"{0}\"", m_serverSource.Location);
                        UpdateConnectionStatus(ClientToServerConnectionStatus.UnableToContactServer);
                    }
                }
                else if (!m_reportedSourceErrors)
                {
                    m_reportedSourceErrors = true;
                    Log.Add(Severity.Error, s_logSource, "The server location or port has not been configured");
                    UpdateConnectionStatus(ClientToServerConnectionStatus.UnableToContactServer);
                }
            }
            else
            {
                UpdateConnectionStatus(ClientToServerConnectionStatus.Disabled);
            }

            // Update the connection message
            UpdateConnectionMessage(string.Format(CultureInfo.CurrentCulture, Resources.ToolsetServerConnectionTemplate, m_serverSource.Location));
            // Update the source name
            UpdateSourceName(sourceName);
        }

        // stops the decode engine (or restarts it should it be running)
        private void Stop()
        {
            // Disconnecting is published before the lock is taken, so watchers see the transition
            // even if the lock is briefly held by Start.
            UpdateConnectionStatus(ClientToServerConnectionStatus.Disconnecting);

            lock (m_connectionLock)
            {
                // Null when Start never created a connection (disabled, unconfigured or
                // unresolved) or when Stop already ran.
                if (m_connection != null)
                {
                    // Log
                    if (m_isFirstConnectionAttempt)
                    {
                        Log.Add(Severity.Information, s_logSource, "Disconnecting from: {0}", m_serverNameAndLocation);
                    }

                    // Disconnect
                    m_connection.Unsubscribe(this);
                    // Unsubscribing first keeps the disposed connection from calling back into
                    // this engine during or after Dispose.
                    m_connection.Dispose();
                    m_connection = null;

                    if (m_isFirstConnectionAttempt)
                    {
                        Log.Add(Severity.Debug, s_logSource, "Disconnected from: {0}", m_serverNameAndLocation);
                    }
                }
            }
            // The final status depends on IsEnabled at the time of the call, so a disable seen
            // mid-Stop ends in Disabled rather than Disconnected.
            if (IsEnabled)
            {
                UpdateConnectionStatus(ClientToServerConnectionStatus.Disconnected);
            }
            else
            {
                UpdateConnectionStatus(ClientToServerConnectionStatus.Disabled);
            }
        }

        // Numbers referring to truth values
        private const int s_true = 1;
        /// <summary>
        /// Interlocked works on int, so these stand in for true and false in the restart guard.
        /// </summary>
        private const int s_false = 0;

        // whether we are restarting or not
        private int m_restarting = s_false;

        // restarts the engine
        private void Restart()
        {
            // Only restart once the engine has been stopped
            if (System.Threading.Interlocked.CompareExchange(ref m_restarting, s_true, s_false) == s_false)
            {
                // A Restart that arrives while another is running is dropped, not queued; the one
                // running reads the current settings in Start.
                Stop();
                Start();
                // If Stop or Start throws, this reset is skipped and every later Restart is
                // ignored.
                System.Threading.Interlocked.Exchange(ref m_restarting, s_false);
            }
        }

        /// <summary>
        /// Shuts down the decode engine, closing any resources it is using.
        /// </summary>
        public override void Shutdown()
        {
            Stop();
        }

        /// <summary>
        /// Once the engine is in FatalError (a protocol mismatch), only a Connected status can
        /// replace it, so retries do not hide the fatal state.
        /// </summary>
        private void UpdateConnectionStatus(ClientToServerConnectionStatus status)
        {
            // If we are in a fatal error state we have to be connected in order to be able to proceed
            if (State != DecodeEngineStatus.FatalError ||
                status == ClientToServerConnectionStatus.Connected
                )
            {
                // Do not update the status if we're unable to contact the server and we're still setting up the connection
                if (ServerConnectionStatus != ClientToServerConnectionStatus.UnableToContactServer
                    || ((status != ClientToServerConnectionStatus.Connecting)
                        && (status != ClientToServerConnectionStatus.Disconnecting)
                        && (status != ClientToServerConnectionStatus.Disconnected)))
                {
                    // Update the status and message
                    string message;
                    DecodeEngineStatus engineStatus;
                    switch (status)
                    {
                        case ClientToServerConnectionStatus.Disabled:
                            message = Resources.ConnectionDisabled;
                            engineStatus = DecodeEngineStatus.Disabled;
                            break;

                        case ClientToServerConnectionStatus.Connecting:
                            message = Resources.Connecting;
                            engineStatus = DecodeEngineStatus.Inactive;
                            break;

                        case ClientToServerConnectionStatus.Connected:
                            message = Resources.Connected;
                            engineStatus = DecodeEngineStatus.Active;
                            break;

                        case ClientToServerConnectionStatus.Disconnecting:
                            message = Resources.Disconnecting;
                            engineStatus = DecodeEngineStatus.Inactive;
                            break;

                        case ClientToServerConnectionStatus.Disconnected:
                            message = Resources.Disconnected;
                            // A plain disconnect maps to an engine Error, unlike Disconnecting,
                            // which is Inactive.
                            engineStatus = DecodeEngineStatus.Error;
                            break;

                        case ClientToServerConnectionStatus.ProtocolMismatch:
                            message = Resources.IncorrectProtocol;
                            engineStatus = DecodeEngineStatus.FatalError;
                            break;

                        case ClientToServerConnectionStatus.ProtocolVersionMismatch:
                            message = Resources.UnsupportedProtocolVersion;
                            engineStatus = DecodeEngineStatus.FatalError;
                            break;

                        case ClientToServerConnectionStatus.UnableToContactServer:
                            message = Resources.UnableToContactServer;
                            engineStatus = DecodeEngineStatus.Error;
                            break;

                        case ClientToServerConnectionStatus.Error:
                            message = Resources.Error;
                            engineStatus = DecodeEngineStatus.Error;
                            break;

                        default:
                            // Only reached for a value added to the enum without a case here.
                            throw new UnexpectedEnumValueException(nameof(status), (int) status, typeof(ClientToServerConnectionStatus));
                    }

                    // Update the status
                    ServerConnectionStatus = status;

                    // Update the message
                    UpdateConnectionStatusMessage(message);

                    // Update the engine state
                    UpdateState(engineStatus);
                }
            }
        }

        /// <summary>
        /// Refreshes the decode engine.
        /// </summary>
        protected override void OnRefresh()
        {
            // Refresh is a full stop and start, so it also recreates the connection object.
            Restart();
        }

        /// <summary>
        /// Handles the <see cref="DecodeEngine.IsEnabledChanged"/> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnIsEnabledChanged(EventArgs e)
        {
            base.OnIsEnabledChanged(e);
            // Reset so the attempt after enabling is logged again.
            m_isFirstConnectionAttempt = true;
            Restart();
        }

        void m_serverSource_AddressChanged(object sender, EventArgs e)
        {
            // Clearing the reported flag lets errors for the new address be logged again.
            m_reportedSourceErrors = false;
            m_isFirstConnectionAttempt = true;
            Restart();
        }

        void m_serverSource_PortChanged(object sender, EventArgs e)
        {
            m_reportedSourceErrors = false;
            m_isFirstConnectionAttempt = true;
            Restart();
        }

        void ITelemetryConnectionCallback.OnConnected(TelemetryConnection connection)
        {
            // Reset after a success so the next connect or disconnect after a drop is logged
            // again.
            m_isFirstConnectionAttempt = true;
            UpdateConnectionStatus(ClientToServerConnectionStatus.Connected);
        }

        void ITelemetryConnectionCallback.OnDisconnected(TelemetryConnection connection)
        {
            Log.Add(Severity.Information, s_logSource, "Disconnected from: {0}", m_serverNameAndLocation);

            // Handle server dropping out by disconnecting and updating the source status
            Stop();
            // Stop leaves Disconnected or Disabled; Error is then applied over Disconnected.
            // Nothing here reconnects; a Refresh or settings change must call Restart.
            UpdateConnectionStatus(ClientToServerConnectionStatus.Error);
        }

        void ITelemetryConnectionCallback.OnConnectionFailed(TelemetryConnection connection)
        {
            Log.Add(Severity.Information, s_logSource, "Failed to connect to: {0}", m_serverNameAndLocation);

            // Handle server not responding by disconnecting and updating the source status
            Stop();
            // Set after Stop so the final status is UnableToContactServer, which then stops retry
            // steps from overwriting it.
            UpdateConnectionStatus(ClientToServerConnectionStatus.UnableToContactServer);
        }

        void ITelemetryConnectionCallback.OnProtocolMismatch(TelemetryConnection connection)
        {
            Log.Add(Severity.Information, s_logSource, "Unable to communicate with {0} (protocol mismatch)", m_serverNameAndLocation);
            // No Stop here: the connection stays open, and FatalError blocks every status but
            // Connected.
            UpdateConnectionStatus(ClientToServerConnectionStatus.ProtocolMismatch);
        }

        void ITelemetryConnectionCallback.OnProtocolVersionMismatch(TelemetryConnection connection)
        {
            Log.Add(Severity.Information, s_logSource, "Unable to communicate with {0} (unsupported protocol version)", m_serverNameAndLocation);
            UpdateConnectionStatus(ClientToServerConnectionStatus.ProtocolVersionMismatch);
        }
    }
}
