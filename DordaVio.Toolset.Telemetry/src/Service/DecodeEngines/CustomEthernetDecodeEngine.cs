/*
 * Receives telemetry from a radio over a TCP connection to its address and port, and hands each
 * chunk of received bytes to the base class's stream processing. The constructor subscribes to the
 * radio's address and port change events and then connects. Enable changes, refreshes and those
 * events each restart the connection by stopping and then starting it. Connection state is shown
 * through a status bit field whose entry values come from a private enum; Start, Stop and the
 * socket callbacks all update it. A first-attempt flag, set again before each event-driven or
 * enable-driven restart, limits open and close logging to the connection made right after such a
 * change.
 */
using System;

using System.Globalization;
using System.Net;

using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;
using DordaVio.Sockets;



namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    public sealed class CustomEthernetDecodeEngine : RadioDecodeEngine, ITcpConnectionCallback, ITcpConnectionHandler
    {
        private readonly CustomEthernetRadio m_radio;
        private TcpConnection m_connection;
        private IPEndPoint m_remoteEndPoint;
        /// <summary>
        /// Together with m_port, this is captured in Start so that Stop logs the endpoint that was
        /// actually opened, even after the radio's address or port has changed.
        /// </summary>
        private string m_location;
        private int m_port;
        private const string s_source = "Custom Ethernet Telemetry Decode Engine";
        /// <summary>
        /// While true, Start logs the opening and passes the flag to the new TcpConnection, and
        /// Stop logs the close. Start clears it; enable, address and port changes set it again
        /// before restarting.
        /// </summary>
        private bool m_isFirstConnectionAttempt = true;

        internal CustomEthernetDecodeEngine(CustomEthernetRadio radio, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService)
            : base(radio, pcPrivateDataSetCache, CreateConnectionStatusBitField(), channelDatabase, offloadOptions, telemetryOptions, telemetryService)
        {
            m_radio = radio;
            m_radio.AddressChanged += new EventHandler(m_radio_AddressChanged);
            m_radio.PortChanged += new EventHandler(m_radio_PortChanged);

            // Connects at once if the engine is enabled; otherwise Start only updates the
            // connection message and source name.
            Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Handlers are removed only on the first dispose, but Stop runs each time; it does
                // nothing once m_connection is null.
                if (!IsDisposed)
                {
                    m_radio.AddressChanged -= new EventHandler(m_radio_AddressChanged);
                    m_radio.PortChanged -= new EventHandler(m_radio_PortChanged);                    
                }

                Stop();
            }

            base.Dispose(disposing);
        }

        public override bool IsRemoteCompatible
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Mask 7 spans the three low bits, enough for enum values 0 through 5. Disabled (0) has no
        /// entry of its own; the Default entry carries the disabled text.
        /// </summary>
        private static BitField CreateConnectionStatusBitField()
        {
            return new BitField
            {
                Name = Resources.ConnectionStatus,
                Abbr = Resources.ConnectionStatus,
                Mask = 7,
                Default = new BitFieldEntry(Resources.ConnectionDisabled, System.Drawing.Color.LightGray),
                Entries =
                {
                    new BitFieldEntry { Text = Resources.Searching, Color = System.Drawing.Color.GreenYellow, Value = (ushort)EthernetConnectionStatus.Searching },
                    new BitFieldEntry { Text = Resources.Connected, Color = System.Drawing.Color.LimeGreen, Value = (ushort)EthernetConnectionStatus.Connected },
                    new BitFieldEntry { Text = Resources.Disconnecting, Color = System.Drawing.Color.GreenYellow, Value = (ushort)EthernetConnectionStatus.Disconnecting },
                    new BitFieldEntry { Text = Resources.Disconnected, Color = System.Drawing.Color.Red, Value = (ushort)EthernetConnectionStatus.Disconnected },
                    new BitFieldEntry { Text = Resources.StreamNotFound, Color = System.Drawing.Color.Orange, Value = (ushort)EthernetConnectionStatus.StreamNotFound },
                },
            };
        }

        /// <summary>
        /// Values run 0 to 5 in declaration order; these are the numbers the bit field entries
        /// match against.
        /// </summary>
        private enum EthernetConnectionStatus : ushort
        {
            Disabled,
            Searching,
            Connected,
            Disconnecting,
            Disconnected,
            StreamNotFound
        }

        private void Start()
        {
            if ((IsEnabled) && (m_connection == null))
            {
                SetConnectionStatusValue((ushort)EthernetConnectionStatus.Searching, Resources.Searching, false, false);

                m_location = m_radio.Location;
                m_port = m_radio.Port;

                if (m_isFirstConnectionAttempt)
                {
                    Log.Add(Severity.Information, s_source, "Opening connection to: '{0}', Port:{1}", new object[] { m_radio.Location, m_radio.Port });
                }

                string connectionName = string.Format(CultureInfo.InvariantCulture, "CustomEthernetTelemetryConnection({0}:{1})", m_radio.Location, m_radio.Port);

                // The engine passes itself as both the callback and the data handler, so socket
                // events and received bytes come back into the interface members below.
                m_connection = new TcpConnection(this, this, connectionName, -1, 1, m_isFirstConnectionAttempt);
                m_remoteEndPoint = new IPEndPoint(m_radio.Address, m_radio.Port);
                m_connection.Connect(m_remoteEndPoint);

                // Cleared after the first attempt, so a refresh-driven restart skips the log
                // lines.
                m_isFirstConnectionAttempt = false;                
            }

            UpdateConnectionMessage(string.Format(CultureInfo.CurrentCulture, Resources.CustomEthernetConnectionTemplate, m_radio.Location));
            UpdateSourceName(string.Format(CultureInfo.CurrentCulture, Resources.EthernetSourceNameTemplate, m_radio.Location, m_radio.Port));
        }

        private void Stop()
        {
            if (m_connection != null)
            {
                // The status moves to Disconnecting, and after disposal to Disconnected if the
                // engine is still enabled, or to Disabled if it is not.
                SetConnectionStatusValue((ushort)EthernetConnectionStatus.Disconnecting, Resources.Disconnecting, false, false);

                if (m_isFirstConnectionAttempt)
                {
                    Log.Add(Severity.Information, s_source, "Closing connection to: '{0}', Port:{1}", new object[] { m_location, m_port });
                }
                m_connection.Dispose();
                // Clearing the field is what lets the next Start pass its guard and open a new
                // connection.
                m_connection = null;
                if (m_isFirstConnectionAttempt)
                {
                    Log.Add(Severity.Debug, s_source, "Closed connection to: '{0}', Port:{1}", new object[] { m_location, m_port });
                }

                if (IsEnabled)
                {
                    SetConnectionStatusValue((ushort)EthernetConnectionStatus.Disconnected, Resources.Disconnected, true, false);
                }
                else
                {
                    SetConnectionStatusValue((ushort)EthernetConnectionStatus.Disabled, Resources.ConnectionDisabled, false, false);
                }
            }
        }

        private void Restart()
        {
            // Stop must come first, because Start does nothing while a connection still exists.
            Stop();
            Start();
        }

        protected override void OnRefresh()
        {
            Restart();
        }

        public override void Shutdown()
        {
            Stop();
        }

        protected override void OnIsEnabledChanged(EventArgs e)
        {
            base.OnIsEnabledChanged(e);

            // Set before Restart so that both the close in Stop and the open in Start are logged.
            m_isFirstConnectionAttempt = true;

            Restart();
        }

        private void m_radio_AddressChanged(object sender, EventArgs e)
        {
            m_isFirstConnectionAttempt = true;
            Restart();
        }

        private void m_radio_PortChanged(object sender, EventArgs e)
        {
            m_isFirstConnectionAttempt = true;
            Restart();
        }

        #region ITcpConnectionCallback Members

        void ITcpConnectionCallback.OnSocketConnected()
        {
            SetConnectionStatusValue((ushort)EthernetConnectionStatus.Connected, Resources.Connected, false, false);
        }

        /// <summary>
        /// A failed connect shows StreamNotFound rather than Disconnected, which separates a stream
        /// that never answered from one that dropped.
        /// </summary>
        void ITcpConnectionCallback.OnSocketConnectFailed()
        {
            SetConnectionStatusValue((ushort)EthernetConnectionStatus.StreamNotFound, Resources.StreamNotFound, true, false);
        }

        void ITcpConnectionCallback.OnSocketDisconnected()
        {
            SetConnectionStatusValue((ushort)EthernetConnectionStatus.Disconnected, Resources.Disconnected, true, false);
        }

        /// <summary>
        /// Timeouts leave the displayed status unchanged.
        /// </summary>
        void ITcpConnectionCallback.OnSocketTimeout()
        {
            //nop
        }

        #endregion

        #region ITcpConnectionHandler Members

        bool ITcpConnectionHandler.OnReadData(byte[] buffer, int bytesRead, int bufferSize)
        {
            // Only the first bytesRead bytes of the buffer are valid, so that count goes with the
            // buffer.
            this.ProcessStreamData(buffer, bytesRead);

            return true;
        }

        byte[] ITcpConnectionHandler.GetData()
        {
            // Returns null on every call, so the engine gives the connection no data of its own.
            return null;
        }

        #endregion
    }
}
