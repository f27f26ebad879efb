using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Server side serial communications decode engine for GSM serial radios.
    /// </summary>
    public sealed class GsmSerialRadioDecodeEngine : SerialDecodeEngine
    {
        #region Constants

        /// <summary>
        /// The default wait time for the writer thread of 1.0 seconds.
        /// </summary>
        /// <remarks>
        /// <para>
        /// May be shortened frequently, but this is the default for the design considerations. During normal operation the
        /// writer thread will be signalled that a new status is needed, or that the IDU has responded.  However in the event
        /// of a stall it is important for the writer thread to attempt to resend the last command.
        /// </para>
        /// </remarks>
        private static readonly TimeSpan s_writerWaitTimout = TimeSpan.FromSeconds(1.0);

        /// <summary>
        /// The retry time for when otherwise unhandled status updates happen.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is used for almost all unexpected transitions, such as continuing to attempt
        /// the IDU connect while in the 'Connecting' state, or continuing to attempt the disconnect in the 'HangingUp'
        /// state.  It is chosen such that when the network state machines below give up, this state machine gives up too.
        /// </para>
        /// <seealso cref="GsmCommandLoop"/>
        /// </remarks>
        private static readonly TimeSpan s_retryCommandInterval = TimeSpan.FromSeconds(10.0);

        /// <summary>
        /// The retry time for when a 'Dial' was sent, but no response was received after 30 seconds.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is used for time outs whilst waiting for a response from the IDU, and will automatically dial one more time.
        /// </para>
        /// <seealso cref="GsmCommandLoop"/>
        /// </remarks>
        private static readonly TimeSpan s_retryDialCommandInterval = TimeSpan.FromSeconds(30.0);

        /// <summary>
        /// The time to wait when writing data to the uMAX GSM modem for acknowledgment of a command.
        /// </summary>
        private static readonly TimeSpan s_gsmWriteTimeout = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// The time to wait when switching from GSM data mode to GSM command mode.
        /// </summary>
        private static readonly TimeSpan s_gsmDataToCommandTimeout = TimeSpan.FromSeconds(2.0);

        /// <summary>
        /// This enumeration specifies the states of the GSM modem.
        /// </summary>
        private enum GsmModemStatus
        {
            /// <summary>
            /// The service has just started and will try and send the first 'hello' to the serial server.
            /// </summary>
            Starting = 0,

            /// <summary>
            /// The uMAX GSM modem is initializing.
            /// </summary>
            /// <remarks>
            /// <para>
            /// The GSM modem is not assumed to be initialized unless the uMAX specifically responds with an OK or ERROR
            /// message.  The initializing command enables the detailed status output of the uMAX.
            /// </para>
            /// </remarks>
            Initializing = 0x10,

            /// <summary>
            /// The uMAX GSM modem is initialized.
            /// </summary>
            Initialized = 0x20,

            /// <summary>
            /// The uMAX GSM modem is dialling.
            /// </summary>
            Dialling = 0x30,

            /// <summary>
            /// The uMAX GSM modem is connected.
            /// </summary>
            Connected = 0x40,

            /// <summary>
            /// The uMAX GSM modem is disconnecting, this should happen if the CD (connected) is lost.
            /// </summary>
            Disconnecting = 0x50,

            /// <summary>
            /// The uMAX GSM modem has disconnected, and will try and redial if required.
            /// </summary>
            Disconnected = 0x60
        };

        #endregion

        #region Private Members

        /// <summary>
        /// The source for log entries from this server.
        /// </summary>
        private const string s_logSource = "GsmSerialRadioDecodeEngine";

        /// <summary>
        /// The cause string that precedes the lookup value in the GSM response.
        /// </summary>
        private const string s_causeString = "+CAUSE: ";

        /// <summary>
        /// The 'ATD' dial command of the uMAX GSM modem, requires phone number formatted for GSM modems.
        /// </summary>
        private const string s_dialCommand = "ATD{0}\r";

        /// <summary>
        /// The 'ATH' hang up command of the uMAX GSM modem.
        /// </summary>
        private const string s_hangUpCommand = "ATH\r";

        /// <summary>
        /// The '+++' command needed to return the uMAX GSM modem from data to command mode before the hang up.
        /// </summary>
        /// <remarks>
        /// <para>
        /// See GSM module documentation for additional details.
        /// </para>
        /// </remarks>
        private const string s_returnToCommandModeCommand = "+++";

        /// <summary>
        /// The 'ATS18=1' command needed to enable extended response codes.
        /// </summary>
        private const string s_enableCauseInfoCommand = "ATS18=1\r";

        /// <summary>
        /// The 'AT' hello command of the uMAX GSM modem.
        /// </summary>
        private const string s_helloCommand = "AT\r";

        /// <summary>
        /// The 'OK' reply of a successful command.
        /// </summary>
        private const string s_okReply = "OK\r\n";

        /// <summary>
        /// The 'NO CARRIER' reply of a failed 'ATD' command.
        /// </summary>
        private const string s_noCarrierReply = "NO CARRIER\r\n";

        /// <summary>
        /// The 'ERROR' reply of a failed 'ATD' command.
        /// </summary>
        private const string s_errorReply = "ERROR\r\n";

        private Dispatcher m_dispatcher;
        
        /// <summary>
        /// The synchronization object used to wait for serial port replies.
        /// </summary>
        private readonly AutoResetEvent m_signalGsmReply = new AutoResetEvent(false);

        /// <summary>
        /// The synchronization object used to signal the writer thread to process a new status request.
        /// </summary>
        private readonly AutoResetEvent m_signalGsmStatusRequested = new AutoResetEvent(false);

        /// <summary>
        /// The synchronization object used to signal the writer thread to shutdown.
        /// </summary>
        private readonly ManualResetEvent m_signalGsmShutdown = new ManualResetEvent(false);

        /// <summary>
        /// The radio this engine wraps.
        /// </summary>
        private readonly GsmSerialRadio m_radio;

        /// <summary>
        /// The size of the overflow buffer.
        /// </summary>
        /// <seealso cref="m_overflowBuffer"/>
        private const int s_overflowBufferSize = 8192;
        /// <summary>
        /// The buffer for handling read operations for commands
        /// </summary>
        /// <seealso cref="ProcessGsmCommandData(byte[], int)"/>
        /// <seealso cref=" s_overflowBufferSize"/>
        private byte[] m_overflowBuffer = new byte[s_overflowBufferSize];

        /// <summary>
        /// To remember how many bytes were stored in the <see cref=" m_overflowBuffer"/> from <see cref="ProcessGsmCommandData(byte[], int)"/>
        /// if we didn't use the entire buffer.
        /// </summary>
        private int m_overflowBufferDataCount = 0;

        /// <summary>
        /// The time at which the last command was sent to the GSM modem.
        /// </summary>
        private DateTime m_lastCommandSentAt;

        private NativeSerialPort m_serialPort;
        private Thread m_writerThread;

        private string m_phoneNumber;
        private int m_redialDelayMilliseconds;
        private int m_gsmStatus;
        private int m_pendingStatusRequest;
        private string m_lastGsmError;

        /// <summary>
        /// The number of times we have redialled in the current online session.
        /// </summary>
        private int m_redialCount;
        #endregion

        #region Constructor and Overrides

        /// <summary>
        /// Initializes a new instance of the <see cref="GsmSerialRadioDecodeEngine"/> class.
        /// </summary>
        /// <param name="radio">The GSM serial radio.</param>
        /// <param name="pcPrivateDataSetCache">The cache for PC private data sets.</param>
        /// <param name="channelDatabase">The channel database.</param>
        /// <param name="offloadOptions">The offload options.</param>
        /// <param name="telemetryOptions">The Telemetry options.</param>
        /// <param name="telemetryService">The owning telemetry service.</param>
        internal GsmSerialRadioDecodeEngine(GsmSerialRadio radio,
            PCPrivateDataSetCache pcPrivateDataSetCache, PropertyDatabases.IChannelDatabase channelDatabase,
            Offload.OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService)
            : base(radio, DordaVio.Toolset.Telemetry.Properties.Resources.GSMConnection, pcPrivateDataSetCache,
            channelDatabase, offloadOptions, telemetryOptions, telemetryService, CreateConnectionStatusBitField())
        {
            m_phoneNumber = radio.PhoneNumber;
            // A redial delay of 0 means "do not redial". GetGsmCommandToRetry only redials when
            // the delay is greater than zero.
            m_redialDelayMilliseconds = radio.RedialIsEnabled ? (int)radio.RedialTimeout.TotalMilliseconds : 0;
            m_radio = radio;
            m_radio.PhoneNumberChanged += m_radio_PhoneNumberChanged;
            m_radio.RedialIsEnabledChanged += m_radio_RedialIsEnabledChanged;
            m_radio.RedialTimeoutChanged += m_radio_RedialTimeoutChanged;
            // The dispatcher is captured at construction so that RedialCountChanged can later be
            // raised on the UI thread from the writer thread.
            m_dispatcher = Application.Current.Dispatcher;
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="SerialDecodeEngine"/> class and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"><see langword="true"/> to release managed resources; <see langword="false"/> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_radio.PhoneNumberChanged -= m_radio_PhoneNumberChanged;
                m_radio.RedialIsEnabledChanged -= m_radio_RedialIsEnabledChanged;
                m_radio.RedialTimeoutChanged -= m_radio_RedialTimeoutChanged;

                // The radio events are unhooked first so that no handler runs against an engine
                // that is being torn down. The wait handles are disposed only after base.Dispose
                // has run.
                base.Dispose(disposing);

                m_signalGsmReply.Dispose();
                m_signalGsmStatusRequested.Dispose();
                m_signalGsmShutdown.Dispose();
            }
            else
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// The number of times we have redialled in the current online session.
        /// </summary>
        /// <value>
        /// The redial count.
        /// </value>
        public int RedialCount
        {
            get
            {
                // This exchange writes the field back with its own value, which acts as a full
                // memory fence before the read. That makes an increment done on the writer thread
                // visible here.
                Interlocked.Exchange(ref m_redialCount, m_redialCount);
                return m_redialCount;
            }
        }

        public event EventHandler RedialCountChanged;

        /// <summary>
        /// Called when the connection to the server was successful.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The current implementation starts the additional threads that are required
        /// to send the messages. <see cref="OnStopping(NativeSerialPort)"/> shuts down these additional thread
        /// when the connection is stopped.
        /// </para>
        /// </remarks>
        /// <param name="serialPort">The serial port.</param>
        protected override void OnStarted(NativeSerialPort serialPort)
        {
            base.OnStarted(serialPort);
            if (serialPort != null && serialPort.IsOpen)
            {
                m_serialPort = serialPort;
                // The shutdown event is a manual-reset event, so it stays set after a stop. It has
                // to be cleared before a new writer thread starts, or the loop would end at once.
                m_signalGsmShutdown.Reset();
                serialPort.CDHoldingChanged += UnderlyingSerialPort_CDHoldingChanged;
                var writerThread = new Thread(new ParameterizedThreadStart(GsmWriterThreadProc));
                writerThread.Name = "GSM writer thread";
                writerThread.Start(this);
                m_writerThread = writerThread;
                // The first request is queued only after the writer thread is started and waiting
                // on m_signalGsmStatusRequested. The event is an auto-reset event and stays set
                // until the thread consumes it.
                RequestGsmStatus(GsmModemStatus.Starting);
            }            
        }

        /// <summary>
        /// Called immediately prior to the communications being shut down.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method is the opposite to <see cref="OnStarted(NativeSerialPort)"/>.
        /// </para>
        /// </remarks>
        /// <param name="serialPort">The serial port.</param>
        protected override void OnStopping(NativeSerialPort serialPort)
        {
            // Shutdown the writer thread
            m_signalGsmShutdown.Set();
            Thread writerThread = m_writerThread;
            if (writerThread != null)
            {
                writerThread.Join();
                m_writerThread = null;
            }

            if (serialPort != null)
            {
                serialPort.CDHoldingChanged -= UnderlyingSerialPort_CDHoldingChanged;
            }

            base.OnStopping(serialPort);
            // m_serialPort is cleared only after the writer thread has been joined, because the
            // writer reads it without any null check.
            m_serialPort = null;
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Called when the carrier detect pin is changed on the serial port indicating the modem is connected.
        /// </summary>
        /// <param name="sender">The serial port.</param>
        /// <param name="e">The event arguments.</param>
        private void UnderlyingSerialPort_CDHoldingChanged(object sender, EventArgs e)
        {
            NativeSerialPort port = sender as NativeSerialPort;
            if (port != null)
            {
                if (port.CDHolding)
                {
                    // Signal that the modem is connected if carrier is detected
                    m_signalGsmReply.Set();
                    // When the carrier appears, the state is set to Connected directly instead of
                    // going through the writer thread. Waking the writer's reply wait with the Set
                    // above ends its dial wait early.
                    const int connected = (int)GsmModemStatus.Connected;
                    Interlocked.Exchange(ref m_lastGsmError, null);
                    Interlocked.Exchange(ref m_gsmStatus, connected);
                    UpdateConnectionStatus();
                }
                else
                {
                    // When the carrier drops, the hang-up path runs on the writer thread so that
                    // this event handler is never blocked.
                    RequestGsmStatus(GsmModemStatus.Disconnecting);
                }
            }
        }

        #endregion

        #region Stream Decode Thread

        /// <summary>
        /// Called when serial data has been received from the remote source.
        /// </summary>
        /// <param name="buffer">The buffer containing the data from the serial port.</param>
        /// <param name="size">The size of the data read from the serial port..</param>
        protected override void ProcessStreamData(byte[] buffer, int size)
        {
            // CompareExchange with equal values is used only as an atomic read of the state, which
            // the writer thread and the carrier event can change at any time.
            int status = Interlocked.CompareExchange(ref m_gsmStatus, 0, 0);
            // Once the state is Connected, all incoming bytes are call data and are passed to the
            // base decoder. In every other state they are parsed as modem reply lines.
            if (status == (int)GsmModemStatus.Connected)
            {
                // If the modem is connected, then revert to the default behaviour and
                // assume that the data is PPP data from the mobile
                base.ProcessStreamData(buffer, size);
            }
            else
            {
                ProcessGsmCommandData(buffer, size);
            }
        }

        /// <summary>
        /// Called to process results from the GSM modem.
        /// </summary>
        /// <remarks>
        /// This method is typically called by the read thread, however the ppp client also receives
        /// the OK response when CLIENT or PING is entered.
        /// </remarks>
        /// <param name="buffer">The buffer containing the GSM results.</param>
        /// <param name="size">The size of the result data in bytes.</param>
        private void ProcessGsmCommandData(byte[] buffer, int size)
        {
            int overflowCount = m_overflowBufferDataCount;
            // Bytes held over from an earlier read go first, so a reply line split across two
            // reads is joined back together. For example, 3 held bytes "OK\r" followed by a new
            // read of "\n" gives the complete line "OK\r\n".
            byte[] decodedBuffer = new byte[overflowCount + size];
            // Copy left over bytes from the read operation
            if (overflowCount > 0)
            {
                Buffer.BlockCopy(m_overflowBuffer, 0, decodedBuffer, 0, overflowCount);
                m_overflowBufferDataCount = 0;
            }
            
            // Copy new data from new read operation
            Buffer.BlockCopy(buffer, 0, decodedBuffer, overflowCount, size);

            // Parse the entire read operation and any left over bytes from the last overflow.
            // Only complete lines that have newlines are returned.
            IList<string> result = DecodeGsmCommandData(decodedBuffer);
            foreach (var line in result)
            {
                if (line.StartsWith(s_causeString, StringComparison.OrdinalIgnoreCase))
                {
                    // A cause line is expected to read "+CAUSE: a:b" with two integer parts.
                    // Anything else is logged as unparsed and is not treated as an error.
                    string[] causeParts = line.Substring(s_causeString.Length).Split(':');
                    if (causeParts.Length == 2 && int.TryParse(causeParts[0], out int t310Lookup) && int.TryParse(causeParts[1], out int rrcLookup))
                    {
                        GsmCauseLookup.LogCause(t310Lookup, rrcLookup);
                    }
                    else
                    {
                        Log.Add(Severity.Info, s_logSource, "Failed to parse detailed error message");
                    }
                }
            }

            // Decode individual replies
            var status = (GsmModemStatus)Interlocked.CompareExchange(ref m_gsmStatus, 0, 0);
            switch (status)
            {
                case GsmModemStatus.Starting:
                    // Each line keeps its "\r\n" ending, so the matches here are on whole lines
                    // that equal the reply constants exactly. A line such as "OK" without its
                    // carriage return would not match.
                    if (result.Contains(s_okReply))
                    {
                        m_signalGsmReply.Set();
                        // The writer thread will issue the next command sequence
                        RequestGsmStatus(GsmModemStatus.Initializing);
                    }
                    break;

                case GsmModemStatus.Initializing:
                    // The detailed-cause command counts as done on ERROR as well as OK, so a modem
                    // that rejects it still goes on to dial.
                    if (result.Contains(s_okReply) || result.Contains(s_errorReply))
                    {
                        m_signalGsmReply.Set();
                        // The writer thread will issue the next command sequence
                        RequestGsmStatus(GsmModemStatus.Dialling);
                    }
                    break;

                case GsmModemStatus.Dialling:
                    if (result.Contains(s_noCarrierReply))
                    {
                        m_signalGsmReply.Set();
                        // Couldn't dial
                        Interlocked.Exchange(ref m_lastGsmError, DordaVio.Toolset.Telemetry.Properties.Resources.FailedToConnect);
                        // The writer thread will issue the next command sequence
                        RequestGsmStatus(GsmModemStatus.Disconnecting);
                    }
                    else if (result.Contains(s_okReply))
                    {
                        m_signalGsmReply.Set();
                        // Unusual response, there should have been No Carrier
                        Interlocked.Exchange(ref m_lastGsmError, DordaVio.Toolset.Telemetry.Properties.Resources.FailedToConnect);
                        // The writer thread will issue the next command sequence
                        RequestGsmStatus(GsmModemStatus.Disconnecting);
                    }
                    break;

                case GsmModemStatus.Disconnecting:
                    if (result.Contains(s_okReply))
                    {
                        m_signalGsmReply.Set();
                        // Disconnected is only requested once the carrier has gone. While it is
                        // still held, the Disconnecting retry in GetGsmCommandToRetry sends the
                        // hang-up again after 10 seconds.
                        if (!m_serialPort.CDHolding)
                        {
                            RequestGsmStatus(GsmModemStatus.Disconnected);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Called to decode GSM modem command replies received from the serial port.
        /// </summary>
        /// <param name="data">The byte array containing the data received.</param>
        /// <returns>The list of the lines decoded from the incoming data stream.</returns>
        private IList<string> DecodeGsmCommandData(byte[] data)
        {
            List<string> result = new List<string>();

            int dataLength = data.Length;
            // start marks the index of the last newline, so -1 means the next line begins at index
            // 0. Each line taken out includes its own '\n'. For example, "OK\r\n" gives count 4
            // taken from index 0.
            int start = -1;
            for (int loop = 0; loop < dataLength; loop++)
            {
                
                if (data[loop] == '\n')
                {
                    // Get all lines 
                    int count = loop - start;
                    string line = Encoding.ASCII.GetString(data, start + 1, count);
                    result.Add(line);
                    start = loop;
                }
            }
            // If not all bytes were consumed move the remaining bytes into left over buffer
            if (start < dataLength - 1)
            {
                int remaining = dataLength - (start + 1);
                // With an 8192 byte buffer, an unterminated tail of 9000 bytes keeps only its last
                // 8192 bytes, so the first 808 are dropped.
                if (remaining > s_overflowBufferSize)
                {
                    // An unterminated line longer than the overflow buffer is kept by its most recent bytes only
                    start = dataLength - s_overflowBufferSize - 1;
                    remaining = s_overflowBufferSize;
                }
                m_overflowBufferDataCount = remaining;
                Buffer.BlockCopy(data, start + 1, m_overflowBuffer, 0, remaining);
            }            
            return result;
        }

        #endregion

        #region GSM Writer Thread

        /// <summary>
        /// Called when the GSM phone number setting is changed in the engine settings.
        /// </summary>
        /// <param name="sender">The radio being updated.</param>
        /// <param name="e">The event argument.</param>
        private void m_radio_PhoneNumberChanged(object sender, EventArgs e)
        {
            // A new number only takes effect on the next dial. The hang-up is requested before the
            // number is stored, and the writer thread may carry it out either way round.
            RequestGsmStatus(GsmModemStatus.Disconnecting);

            string newValue = m_radio.PhoneNumber;
            var oldValue = Interlocked.Exchange(ref m_phoneNumber, newValue);
            Log.Add(Severity.Info, s_logSource, "Changing '{0}' phone number from: {1} to: {2}", m_radio.SerialPort, oldValue, newValue);
        }

        /// <summary>
        /// Called when the GSM redial timeout setting is changed in the engine settings.
        /// </summary>
        /// <param name="sender">The radio being updated.</param>
        /// <param name="e">The event argument.</param>
        private void m_radio_RedialTimeoutChanged(object sender, EventArgs e)
        {
            int newValue = m_radio.RedialIsEnabled ? (int)m_radio.RedialTimeout.TotalMilliseconds : 0;
            int oldValue = Interlocked.Exchange(ref m_redialDelayMilliseconds, newValue);
            Log.Add(Severity.Info, s_logSource, "Changing '{0}' redial timeout to: {1} (Enabled: {2}), previously {3}", 
                m_radio.SerialPort, m_radio.RedialTimeout, m_radio.RedialIsEnabled, oldValue > 0 ? (oldValue / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) : "disabled");
        }

        /// <summary>
        /// Called when the GSM redial enabled setting is changed in the engine settings.
        /// </summary>
        /// <param name="sender">The radio being updated.</param>
        /// <param name="e">The event argument.</param>
        private void m_radio_RedialIsEnabledChanged(object sender, EventArgs e)
        {
            int newValue = m_radio.RedialIsEnabled ? (int)m_radio.RedialTimeout.TotalMilliseconds : 0;
            int oldValue = Interlocked.Exchange(ref m_redialDelayMilliseconds, newValue);
            Log.Add(Severity.Info, s_logSource, "Changing '{0}' redial timeout enabled to: {1} (Enabled: {2}), previously {3}",
                m_radio.SerialPort, m_radio.RedialTimeout, m_radio.RedialIsEnabled, oldValue > 0 ? (oldValue / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) : "disabled");
        }

        private static BitField CreateConnectionStatusBitField()
        {
            return new BitField()
            {
                Name = DordaVio.Toolset.Telemetry.Properties.Resources.ConnectionStatus,
                Abbr = DordaVio.Toolset.Telemetry.Properties.Resources.ConnectionStatus,
                Mask = 0x77,
                Default = new BitFieldEntry(DordaVio.Toolset.Telemetry.Properties.Resources.ConnectionDisabled, System.Drawing.Color.LightGray),
                Entries =
                {
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.Connecting, Color = System.Drawing.Color.PaleGreen, Value = 1},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.SerialConnected, Color = System.Drawing.Color.LightGreen, Value = 2},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.Disconnecting, Color = System.Drawing.Color.GreenYellow, Value = 3},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.Disconnected, Color = System.Drawing.Color.Red, Value = 4},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.PortAlreadyOpen, Color = System.Drawing.Color.Red, Value = 5},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.PortInUse, Color = System.Drawing.Color.Red, Value = 6},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.Error, Color = System.Drawing.Color.Red, Value = 7},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.Initializing, Color = System.Drawing.Color.GreenYellow, Value = 0x10},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.Initialized, Color = System.Drawing.Color.GreenYellow, Value = 0x20},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.Dialing, Color = System.Drawing.Color.ForestGreen, Value = 0x30},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.Connected, Color = System.Drawing.Color.LimeGreen, Value = 0x40},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.HangingUp, Color = System.Drawing.Color.GreenYellow, Value = 0x50},
                    new BitFieldEntry{Text = DordaVio.Toolset.Telemetry.Properties.Resources.GsmDisconnected, Color = System.Drawing.Color.Yellow, Value = 0x60}
                }
            };
        }

        /// <summary>
        /// Called to merge the GSM status with the radio status.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            var status = (GsmModemStatus)Interlocked.CompareExchange(ref m_gsmStatus, 0, 0);
            bool update = true;
            string statusText;
            switch (status)
            {
                case GsmModemStatus.Connected:
                    statusText = DordaVio.Toolset.Telemetry.Properties.Resources.Connected;
                    break;

                case GsmModemStatus.Dialling:
                    statusText = DordaVio.Toolset.Telemetry.Properties.Resources.Dialing;
                    break;

                case GsmModemStatus.Disconnecting:
                case GsmModemStatus.Disconnected:
                    // An error message recorded for the last failed dial takes priority over the
                    // plain hanging-up or disconnected text.
                    string lastError = Interlocked.CompareExchange(ref m_lastGsmError, null, null);
                    if (string.IsNullOrEmpty(lastError))
                    {
                        statusText = (status == GsmModemStatus.Disconnected) ? DordaVio.Toolset.Telemetry.Properties.Resources.GsmDisconnected : DordaVio.Toolset.Telemetry.Properties.Resources.HangingUp;
                    }
                    else
                    {
                        statusText = lastError;
                    }
                    break;

                case GsmModemStatus.Initialized:
                    statusText = DordaVio.Toolset.Telemetry.Properties.Resources.Initialized;
                    break;

                case GsmModemStatus.Initializing:
                    statusText = DordaVio.Toolset.Telemetry.Properties.Resources.Initializing;
                    break;

                case GsmModemStatus.Starting:
                    statusText = DordaVio.Toolset.Telemetry.Properties.Resources.GsmStarting;
                    // Starting is not shown, so the status display keeps whatever value it already
                    // had.
                    update = false;
                    break;

                default:
                    throw new UnexpectedEnumValueException("status", (int)status, typeof(GsmModemStatus));
            }
            if (update)
            {
                SetConnectionStatusValue((ushort)status, statusText, false, false);
            }
        }

      
        /// <summary>
        /// The request GSM status.
        /// </summary>
        /// <param name="newStatus">The new status.</param>
        private void RequestGsmStatus(GsmModemStatus newStatus)
        {
            Interlocked.Exchange(ref m_pendingStatusRequest, (int)newStatus);
            m_signalGsmStatusRequested.Set();
        }

        /// <summary>
        /// The entry point function to the GSM writer thread process.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The current implementation calls <see cref="GsmCommandLoop"/> directly on the provided engine.
        /// </para>
        /// <seealso cref="GsmCommandLoop"/>
        /// </remarks>
        /// <param name="data">The data.</param>
        private static void GsmWriterThreadProc(object data)
        {
            (data as GsmSerialRadioDecodeEngine).GsmCommandLoop();
        }

        /// <summary>
        /// The GSM command loop that will be running on the writer thread.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method will send the <see cref="m_gsmStatus"/> to the GSM modem
        /// as required by polling <see cref="GetGsmCommandToRetry"/> when the wait
        /// times out, or when the state becomes signaled, this is to be expected
        /// as the wait time is set to <see cref="s_writerWaitTimout"/>.
        /// </para>
        /// <seealso cref="SendGsmStatusCommand"/>
        /// <seealso cref="GetGsmCommandToRetry"/>
        /// </remarks>
        private void GsmCommandLoop()
        {
            bool shutdown = false;
            WaitHandle[] events = new WaitHandle[] { m_signalGsmShutdown, m_signalGsmStatusRequested };
            do
            {
                GsmModemStatus? commandToSend = null;
                // The 1 second timeout means GetGsmCommandToRetry is checked at least once every
                // second, even when no request arrives.
                switch (WaitHandle.WaitAny(events, s_writerWaitTimout))
                {
                    case 0:
                        shutdown = true;
                        // Service is being stopped, if connected disconnect
                        if (Interlocked.CompareExchange(ref m_gsmStatus, 0, 0) != 0)
                        {
                            commandToSend = GsmModemStatus.Disconnecting;
                        }
                        break;

                    case 1:
                        // Reading the pending request and swapping in -1 in one step means each
                        // request is acted on once. A request that lands while a command is still
                        // being sent overwrites the earlier one, so only the latest is kept. Every
                        // GsmModemStatus value is zero or more, which is why -1 can mark "nothing
                        // pending".
                        GsmModemStatus newStatus = (GsmModemStatus)Interlocked.Exchange(ref m_pendingStatusRequest, -1);
                        if ((int)newStatus >= 0)
                        {
                            commandToSend = newStatus;
                        }
                        break;

                    case WaitHandle.WaitTimeout:
                        commandToSend = GetGsmCommandToRetry();
                        break;

                    default:
                        throw new NotSupportedException();
                }

                // Do the action first time as well as on timeout, waits for reply from IDU
                if (commandToSend.HasValue)
                {
                    // The time is recorded before the send. Every retry interval, and the redial
                    // delay, is measured from the start of the last command, not from its reply.
                    m_lastCommandSentAt = DateTime.UtcNow;
                    SendGsmStatusCommand(commandToSend.Value);
                }

            } while (!shutdown);
        }

        /// <summary>
        /// The send GSM status send logic.
        /// </summary>
        /// <param name="newStatus">The new status.</param>
        /// <remarks>
        /// <para>
        /// This method is called when the state is changed.
        /// </para>
        /// <para>
        /// The overall connect state machine for GSM:
        /// <code>
        /// Starting:
        ///     + Send "AT\r", on OK request Initializing
        /// Initializing:
        ///     + Send "ATS18=1\r", on OK or ERROR request Dialling
        /// Dialling:
        ///     + Send the dial command, on carrier detect become Connected
        ///     + On NO CARRIER or OK request Disconnecting
        ///     + Dialling again while already dialling hangs up instead
        /// Connected:
        ///     + Connected traffic for the duration
        /// Disconnecting:
        ///     + Send "+++" if the carrier is held, then "ATH\r"
        ///     + On OK without carrier request Disconnected
        /// Disconnected:
        ///     + Redial after the redial delay if redial is enabled
        /// </code>
        /// </para>
        /// </remarks>
        private void SendGsmStatusCommand(GsmModemStatus newStatus)
        {
            // The reply event is cleared first so that a stale Set left over from an earlier reply
            // cannot end the WaitOne below before the modem has answered this command.
            m_signalGsmReply.Reset();
            // Take snap shot for this method, status could be changed again later
            var currentStatus = (GsmModemStatus)Interlocked.Exchange(ref m_gsmStatus, (int)newStatus);
            UpdateConnectionStatus();

            // While the carrier is held the modem is in data mode, so it first has to be returned
            // to command mode and hung up before any new AT command will be read as a command.
            if (m_serialPort.CDHolding)
            {
                // Return to command mode from data mode
                SendGsmDisconnectCommand();
            }

            switch (newStatus)
            {
                case GsmModemStatus.Starting:
                    // Send hello command first in a sequence
                    WriteToSerialPort(s_helloCommand);
                    m_signalGsmReply.WaitOne(s_gsmWriteTimeout);
                    break;

                case GsmModemStatus.Initializing:
                    // Enabled extended response codes
                    WriteToSerialPort(s_enableCauseInfoCommand);
                    m_signalGsmReply.WaitOne(s_gsmWriteTimeout);
                    break;

                case GsmModemStatus.Dialling:
                    // A second Dialling request while a dial is still in progress hangs up instead
                    // of dialling again. This is how the 30 second dial timeout in
                    // GetGsmCommandToRetry turns into a hang-up followed by a redial.
                    if (currentStatus != GsmModemStatus.Dialling)
                    {
                        string number = Interlocked.CompareExchange(ref m_phoneNumber, null, null);
                        // Whitespace is removed from the number before it goes into the dial
                        // command, so "0123 456" is dialled as "0123456".
                        number = Regex.Replace(number, @"\s+", "");
                        WriteToSerialPort(string.Format(System.Globalization.CultureInfo.InvariantCulture, s_dialCommand, number));
                        m_signalGsmReply.WaitOne(s_gsmWriteTimeout);
                    }
                    else
                    {
                        // Dialling again while still dialling, so hang up instead.
                        SendGsmStatusCommand(GsmModemStatus.Disconnecting);
                    }
                    break;

                case GsmModemStatus.Disconnecting:
                    SendGsmDisconnectCommand();
                    break;
            }
        }

        /// <summary>
        /// The get GSM command to retry.
        /// </summary>
        /// <returns>
        /// The <see cref="Nullable"/> command to retry if one timed out.
        /// </returns>
        private GsmModemStatus? GetGsmCommandToRetry()
        {
            var currentStatus = (GsmModemStatus)Interlocked.CompareExchange(ref m_gsmStatus, 0, 0);
            GsmModemStatus? retryCommand = null;
            switch (currentStatus)
            {
                case GsmModemStatus.Dialling:
                    // If we haven't completed the Dial and we are not connected after
                    // 30 seconds, something is not quite right, so switch back into
                    // Hanging Up state to start a redial.
                    if ((DateTime.UtcNow - m_lastCommandSentAt) > s_retryDialCommandInterval)
                    {
                        retryCommand = currentStatus;
                    }
                    break;
                
                case GsmModemStatus.Starting:
                case GsmModemStatus.Initializing:
                case GsmModemStatus.Initialized:
                case GsmModemStatus.Disconnecting:
                    // If the last command we sent hasn't replied after 10 seconds
                    // resend it
                    if ((DateTime.UtcNow - m_lastCommandSentAt) > s_retryCommandInterval)
                    {
                        retryCommand = currentStatus;
                    }
                    break;

                case GsmModemStatus.Disconnected:
                    // The redial delay is 0 when redial is turned off, so a disconnected modem
                    // stays idle. The delay is measured from the last command sent, which is
                    // normally the hang-up.
                    if (m_redialDelayMilliseconds > 0 && (DateTime.UtcNow - m_lastCommandSentAt).TotalMilliseconds > m_redialDelayMilliseconds)
                    {
                        retryCommand = GsmModemStatus.Dialling;
                        Interlocked.Increment(ref m_redialCount);
                        // Invoke runs the handlers on the UI dispatcher and blocks this writer
                        // thread until they have finished.
                        m_dispatcher.Invoke(() =>
                        {
                            if (RedialCountChanged != null)
                                RedialCountChanged(this, EventArgs.Empty);

                        });
                    }
                    break;

                case GsmModemStatus.Connected:
                    break;

                default:
                    throw new UnexpectedEnumValueException("currentStatus", (int)currentStatus, typeof(GsmModemStatus));
            }
            return retryCommand;
        }

        /// <summary>
        /// Sends the GSM disconnect command.
        /// </summary>
        private void SendGsmDisconnectCommand()
        {
            if (m_serialPort.CDHolding)
            {
                // Return to command mode from data mode
                WriteToSerialPort(s_returnToCommandModeCommand);
                // "+++" only switches to command mode after a guard time, so up to 2 seconds is
                // allowed for that before ATH is sent.
                m_signalGsmReply.WaitOne(s_gsmDataToCommandTimeout);
            }
            WriteToSerialPort(s_hangUpCommand);

            // Wait for a plain old OK, so that repeated calls work
            WaitHandle.WaitAny(new WaitHandle[] { m_signalGsmReply, m_signalGsmShutdown }, s_gsmWriteTimeout);
        }

        /// <summary>
        /// Writes the given message to the serial port this engine is active on.
        /// </summary>
        /// <param name="message">The message.</param>
        private void WriteToSerialPort(string message)
        {
            // Writes made after the port has closed are dropped without error. The state machine
            // then treats the missing reply as a timeout and retries.
            if (m_serialPort.IsOpen)
            {
                byte[] buffer = Encoding.ASCII.GetBytes(message);
                m_serialPort.Write(buffer, 0, buffer.Length);
            }
        }

        #endregion

    }
}
