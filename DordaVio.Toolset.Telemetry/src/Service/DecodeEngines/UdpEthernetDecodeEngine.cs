/*
 * Listens for UDP telemetry on a port taken from the radio and passes datagrams sent from the
 * radio's address to the base decode engine, while keeping a connection status field up to date.
 * The constructor subscribes to the radio's address and port change events and starts listening.
 * Those events, a change to IsEnabled and a refresh each call Restart, which stops the current
 * socket and then opens a new one. Start copies the radio's location, address and port, so Stop
 * logs, and OnRead filters on, the values the socket was opened with. Incoming data arrives
 * through ISocketNotifications.OnRead, which drains the socket into one reused buffer.
 */
using System;
using System.Globalization;
using System.Net;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;
using Color = System.Drawing.Color;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Ethernet protocol specific snippet
    /// </summary>
    public class UdpEthernetDecodeEngine : RadioDecodeEngine, ISocketNotifications
    {
        private readonly UdpEthernetRadio m_radio;
        /// <summary>
        /// Null whenever the engine is not listening; Start and Stop both test it before acting.
        /// </summary>
        private UdpSocket m_socket;
        /// <summary>
        /// Copies taken in Start; they can differ from the radio's current values after a change
        /// event, until Restart runs.
        /// </summary>
        private string m_location;
        private IPAddress m_address;
        private int m_port;

        /// <summary>
        /// 65536 bytes is at least the largest UDP payload, so a single read can hold any one
        /// datagram.
        /// </summary>
        private const int s_bufferSize = 65536;
        /// <summary>
        /// Reused for every read, so each new read overwrites the previous datagram;
        /// ProcessStreamData is told how many bytes are valid.
        /// </summary>
        private readonly byte[] m_buffer = new byte[s_bufferSize];
        private const string s_source = @"UDP Ethernet Telemetry Decode Engine";
        /// <summary>
        /// The values are stored in the status bit field; Disabled (0) has no entry of its own and
        /// is shown through the field's Default.
        /// </summary>
        private enum EthernetListeningStatus : ushort
        {
            Disabled=0,
            Starting,
            Listening,
            Stopping,
            Stopped,
            StreamNotFound
        }

        /// <summary>
        /// Start runs last so the event handlers are already attached; if the engine is disabled,
        /// no socket is opened.
        /// </summary>
        internal UdpEthernetDecodeEngine(UdpEthernetRadio radio, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService) :
            base(radio, pcPrivateDataSetCache, CreateConnectionStatusBitField(), channelDatabase, offloadOptions, telemetryOptions, telemetryService)
        {
            m_radio = radio;
            m_radio.AddressChanged += m_radio_AddressChanged;
            m_radio.PortChanged += m_radio_PortChanged;

            Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribes only on the first dispose; Stop runs every time but does nothing
                // once the socket is null.
                if (!IsDisposed)
                {
                    m_radio.AddressChanged -= m_radio_AddressChanged;
                    m_radio.PortChanged -= m_radio_PortChanged;
                }
                
                Stop();
            }
            base.Dispose(disposing);
        }

        public override bool IsRemoteCompatible => true;
        /// <summary>
        /// Returns the configured sender IP address
        /// </summary>
        public IPAddress Address => m_address;

        /// <summary>
        /// Null when not listening.
        /// </summary>
        public IPEndPoint LocalEndPoint => m_socket?.LocalEndPoint;

        private static BitField CreateConnectionStatusBitField()
        {
            // Mask 7 keeps the low three bits, enough for status values 0 to 5; StreamNotFound is
            // 5, binary 101.
            return new BitField
            {
                Name = Properties.Resources.ConnectionStatus,
                Abbr = Properties.Resources.ConnectionStatus,
                Mask = 7,
                Default = new BitFieldEntry(Properties.Resources.ConnectionDisabled, Color.LightGray),
                Entries =
                {
                    new BitFieldEntry
                    {
                        Text = Properties.Resources.Starting,
                        Color = Color.GreenYellow,
                        Value = (ushort)EthernetListeningStatus.Starting
                    },
                    new BitFieldEntry
                    {
                        Text = Properties.Resources.Listening,
                        Color = Color.LimeGreen,
                        Value = (ushort)EthernetListeningStatus.Listening
                    },
                    new BitFieldEntry
                    {
                        Text = Properties.Resources.Stopping,
                        Color = Color.GreenYellow,
                        Value = (ushort)EthernetListeningStatus.Stopping
                    },
                    new BitFieldEntry
                    {
                        Text = Properties.Resources.Stopped,
                        Color = Color.Red,
                        Value = (ushort)EthernetListeningStatus.Stopped
                    },
                    new BitFieldEntry
                    {
                        Text = Properties.Resources.StreamNotFound,
                        Color = Color.Orange,
                        Value = (ushort)EthernetListeningStatus.StreamNotFound
                    }
                }
            };
        }

        private void Start()
        {
            if (IsEnabled)
            {
                // A second Start while a socket exists leaves it alone; Restart calls Stop first
                // so that new settings take effect.
                if (m_socket == null)
                {
                    SetConnectionStatusValue((ushort)EthernetListeningStatus.Starting, Properties.Resources.Connecting);
                    m_location = m_radio.Location;
                    m_address = m_radio.Address;
                    m_port = m_radio.Port;
                    Log.Add(Severity.Info, s_source, @"Starting listening for data from: '{0}' on port: {1}", m_radio.Location, m_radio.Port);
                    string name = string.Format(CultureInfo.InvariantCulture, @"UDPEthernetTelemetryConnection({0}:{1})", m_radio.Location, m_radio.Port);
                    m_socket = new UdpSocket(this, -1, name);
                    try
                    {
                        // Binds to every local interface on the port; filtering by sender happens
                        // later, in OnRead.
                        m_socket.Initialize(new IPEndPoint(IPAddress.Any, m_port), false);
                    }
                    catch (SocketException exc)
                    {
                        // Only a SocketException is caught; the failed socket is disposed and set
                        // to null so that the check below skips Listening and a later Stop does
                        // not report a stop.
                        SetConnectionStatusValue((ushort)EthernetListeningStatus.Stopped,
                            string.Format(CultureInfo.CurrentCulture, Properties.Resources.FailedToStartListening, exc.Message), true, true);
                        m_socket.Dispose();
                        m_socket = null;
                    }
                    if (m_socket != null)
                    {
                        SetConnectionStatusValue((ushort)EthernetListeningStatus.Listening, Properties.Resources.Connected);
                    }
                }
            }
            // Runs whether or not listening started, and also when the engine is disabled.
            UpdateConnectionMessage(FormatConnectionMessage());
            UpdateSourceName(string.Format(CultureInfo.CurrentCulture, Properties.Resources.EthernetSourceNameTemplate,
                m_radio.Location, m_radio.Port));
        }

        protected virtual string FormatConnectionMessage()
        {
            return string.Format(CultureInfo.CurrentCulture, Properties.Resources.EthernetConnectionTemplate,
                m_radio.Location);
        }

        private void Stop()
        {
            if (m_socket != null)
            {
                SetConnectionStatusValue((ushort) EthernetListeningStatus.Stopping,
                    Properties.Resources.Disconnecting);
                // Logs the copied location and port, because the radio may already hold the new
                // values when a change event triggers a restart.
                Log.Add(Severity.Info, s_source, @"Stopping listening from: '{0}' on port: {1}", m_location, m_port);
                m_socket.Dispose();
                m_socket = null;
                Log.Add(Severity.Detailed, s_source, @"Stopped listening from: '{0}' on port: {1}", m_location, m_port);
                // A stop while enabled, from Restart or Shutdown, shows Stopped; a stop after
                // disabling shows Disabled.
                if (IsEnabled)
                {
                    SetConnectionStatusValue((ushort) EthernetListeningStatus.Stopped,
                        Properties.Resources.Disconnected, true);
                }
                else
                {
                    SetConnectionStatusValue((ushort) EthernetListeningStatus.Disabled,
                        Properties.Resources.ConnectionDisabled);
                }
            }
        }

        private void Restart()
        {
            // Stop must come first, because Start does nothing while m_socket is set.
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
            // The base call runs first so that Restart, through Start and Stop, sees the new
            // IsEnabled value.
            base.OnIsEnabledChanged(e);
            Restart();
        }

        private void m_radio_AddressChanged(object sender, EventArgs e)
        {
            Restart();
        }

        private void m_radio_PortChanged(object sender, EventArgs e)
        {
            Restart();
        }

        /// <summary>
        /// The connect, disconnect, timeout and write notifications do nothing here; only OnRead
        /// handles data.
        /// </summary>
        void ISocketNotifications.OnConnect(object sender)
        {
        }

        void ISocketNotifications.OnConnectFailed(object sender, SocketException exception)
        {
        }

        void ISocketNotifications.OnDisconnect(object sender)
        {
        }

        /// <summary>
        /// Loops while Read returns a positive count, draining every queued datagram. For example,
        /// with three datagrams waiting, three reads return data and a fourth ends the loop.
        /// </summary>
        unsafe void ISocketNotifications.OnRead(object sender)
        {
            int count;
            do
            {
                IPEndPoint endPoint;
                // Pins the buffer so the garbage collector cannot move it while Read writes
                // through the pointer.
                fixed (byte* pBuffer = &m_buffer[0])
                {
                    count = m_socket.Read(pBuffer, 0, s_bufferSize, out endPoint);
                }
                if (count > 0)
                {
                    // Datagrams from any other sender are dropped; the check uses the address
                    // copied in Start, not the radio's current one.
                    if (endPoint.Address.Equals(m_address))
                    {
                        ProcessStreamData(m_buffer, count);
                    }
                }
            } while (count > 0);
        }

        void ISocketNotifications.OnTimeout(object sender)
        {
        }

        void ISocketNotifications.OnWrite(object sender)
        {
        }
    }
}
