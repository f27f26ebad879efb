using System;
using System.Drawing;
using System.IO;
using System.Threading;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Provides a decode engine from data being streamed over a serial port.
    /// </summary>
    public abstract class SerialDecodeEngine
        : RadioDecodeEngine
    {
        #region Constructors

        // log source
        private const string s_logSource = "Serial Telemetry Decode Engine";

        /// <summary>
        /// Held to read settings and to unsubscribe its events on Dispose; the port is built from
        /// its values.
        /// </summary>
        private readonly SerialRadio m_radio;
        /// <summary>
        /// Null until the radio has a serial port name; CreatePort creates it then.
        /// </summary>
        private NativeSerialPort m_port;

        /// <summary>
        /// Constructor to be called by any derived clases.
        /// </summary>
        /// <param name="radio">A serial radio.</param>
        /// <param name="connectionName">A name used to represent the connection.</param>
        /// <param name="pcPrivateDataSetCache">the private data set cache.</param>
        /// <param name="channelDatabase">The database of channels.</param>
        /// <param name="offloadOptions">Offload settings.</param>
        /// <param name="telemetryOptions">Telemetry options.</param>
        /// <param name="telemetryService">The telemtry service.</param>
        protected SerialDecodeEngine(SerialRadio radio, string connectionName, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService)
            : this(radio, connectionName, pcPrivateDataSetCache, channelDatabase, offloadOptions, telemetryOptions, telemetryService, CreateConnectionStatusBitField()
            )
        {
        }

        /// <summary>
        /// Constructor to be called by any derived clases (connection status supplied).
        /// </summary>
        /// <param name="radio">A serial radio.</param>
        /// <param name="connectionName">A name used to represent the connection.</param>
        /// <param name="pcPrivateDataSetCache">the private data set cache.</param>
        /// <param name="channelDatabase">The database of channels.</param>
        /// <param name="offloadOptions">Offload settings.</param>
        /// <param name="telemetryOptions">Telemetry options.</param>
        /// <param name="telemetryService">The telemetry service.</param>
        /// <param name="connectionStatusBitField">The connection status field.</param>
        protected SerialDecodeEngine(SerialRadio radio, string connectionName, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService, BitField connectionStatusBitField)
            : base(radio, pcPrivateDataSetCache, connectionStatusBitField, channelDatabase, offloadOptions, telemetryOptions, telemetryService)
        {
            // The base constructor has already received radio before this check runs.
            if (radio == null)
            {
                throw new ArgumentNullException("radio");
            }
            if (string.IsNullOrEmpty(connectionName))
            {
                throw new ArgumentNullException("connectionName");
            }

            m_radio = radio;

            // Add event handlers
            m_radio.SerialPortChanged += m_radio_SerialPortChanged;
            m_radio.BaudRateChanged += m_radio_BaudRateChanged;
            m_radio.DataBitCountChanged += m_radio_DataBitCountChanged;
            m_radio.ParityChanged += m_radio_ParityChanged;
            m_radio.StopPeriodDurationChanged += m_radio_StopPeriodDurationChanged;

            // the connection message
            UpdateConnectionMessage(connectionName);

            // handle add/remove of ports
            SerialPortEnumerator.Instance.AvailableSerialPortsChanged += Instance_AvailableSerialPortsChanged;

            // Opens the port straight away when a port name is already configured and the engine
            // is enabled.
            CreatePort(radio);
        }

        /// <summary>
        /// Dispose of the serial decode engine.
        /// </summary>
        /// <param name="disposing"><c>True</c> if we dispose.</param>
        protected override void Dispose(bool disposing)
        {
            // Handlers and the port are released only once; a repeat Dispose just reaches the
            // base.
            if (disposing
                && !IsDisposed
            )
            {
                m_radio.SerialPortChanged -= m_radio_SerialPortChanged;
                m_radio.BaudRateChanged -= m_radio_BaudRateChanged;
                m_radio.DataBitCountChanged -= m_radio_DataBitCountChanged;
                m_radio.ParityChanged -= m_radio_ParityChanged;
                m_radio.StopPeriodDurationChanged -= m_radio_StopPeriodDurationChanged;

                // Stop the port
                Stop(false);

                // Close the port
                if (m_port != null)
                {
                    m_port.Dispose();
                    m_port = null;
                }

                // Remove event handlers
                SerialPortEnumerator.Instance.AvailableSerialPortsChanged -= Instance_AvailableSerialPortsChanged;
            }

            // Always call the base class
            base.Dispose(disposing);
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets a value indicating whether the decode engine can be used
        /// by remote clients (i.e. the Toolset Telemetry server).
        /// </summary>
        public override bool IsRemoteCompatible
        {
            get
            {
                // Serial engines always report remote compatibility.
                return true;
            }
        }

        #endregion

        private void CreatePort(SerialRadio radio)
        {
            // With no port name no port is created; a later SerialPortChanged calls back here.
            if (!string.IsNullOrEmpty(radio.SerialPort))
            {
                // Extract serial device name
                string deviceName = SerialPortEnumerator.ExtractDeviceName(radio.SerialPort);

                Log.Add(Severity.Debug, s_logSource, "Creating port: '{0}', Baud Rate: {1}, Parity: {2}, Data Bits: {3}, Stop Bits: {4}",
                    deviceName, radio.BaudRate, radio.Parity, radio.DataBitCount, radio.StopPeriodDuration);
                m_port = new NativeSerialPort(deviceName, radio.BaudRate, radio.Parity,
                    DecodeDataBits(radio.DataBitCount), radio.StopPeriodDuration);

                // Update the source name
                UpdateSourceName(radio.SerialPort);

                // Start the port
                Start();
            }
        }

        /// <summary>
        /// Mask 0x07 covers the three bits needed for values 0 to 7 of SerialConnectionStatus.
        /// Disabled has no entry and shows as the Default.
        /// </summary>
        private static BitField CreateConnectionStatusBitField()
        {
            return new BitField
            {
                Name = Resources.ConnectionStatus,
                Abbr = Resources.ConnectionStatus,
                Mask = 0x07,
                Default = new BitFieldEntry(Resources.ConnectionDisabled, Color.LightGray),
                Entries =
                {
                    new BitFieldEntry { Text = Resources.Connecting, Color = Color.GreenYellow, Value = (ushort)SerialConnectionStatus.Connecting },
                    new BitFieldEntry { Text = Resources.Connected, Color = Color.LimeGreen, Value = (ushort)SerialConnectionStatus.Connected },
                    new BitFieldEntry { Text = Resources.Disconnecting, Color = Color.GreenYellow, Value = (ushort)SerialConnectionStatus.Disconnecting },
                    new BitFieldEntry { Text = Resources.Disconnected, Color = Color.Red, Value = (ushort)SerialConnectionStatus.Disconnected },
                    new BitFieldEntry { Text = Resources.PortAlreadyOpen, Color = Color.Red, Value = (ushort) SerialConnectionStatus.AlreadyOpen },
                    new BitFieldEntry { Text = Resources.PortInUse, Color = Color.Red, Value = (ushort)SerialConnectionStatus.PortInUse },
                    new BitFieldEntry { Text = Resources.Error, Color = Color.Red, Value = (ushort)SerialConnectionStatus.Error }
                }
            };
        }

        #region Event handling

        /// <summary>
        /// Handles the <see cref="DecodeEngine.IsEnabledChanged"/>.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnIsEnabledChanged(EventArgs e)
        {
            base.OnIsEnabledChanged(e);

            // Stop with isFatalError false so that toggling enable never leaves a fatal status.
            Stop(false);
            Start();
        }

        /// <summary>
        /// Handles the refreshing of the decode engine.
        /// </summary>
        protected override void OnRefresh()
        {
            Stop(false);
            Start();
        }

        #endregion

        /// <summary>
        /// Shuts down the decode engine, closing any resources it is using.
        /// </summary>
        public override void Shutdown()
        {
            // Only Shutdown passes true, so a port closed here shows Disconnected as a fatal
            // error.
            Stop(true);
        }

        // Numbers referring to truth values
        private const int s_false = 0;
        private const int s_true = 1;

        /// <summary>
        /// Cast once so Stop can pass the Disabled value to SetConnectionStatusValue.
        /// </summary>
        private const ushort s_disabled = (ushort) SerialConnectionStatus.Disabled;

        // whether we are starting or not
        private int m_isStarting = s_false;

        /// <summary>
        /// The SerialDecodeEngine connection status.
        /// </summary>
        protected enum SerialConnectionStatus : ushort
        {
            /// <summary>
            /// The connection is disabled.
            /// </summary>
            Disabled = 0x00,
            /// <summary>
            /// The connection is setting itself up.
            /// </summary>
            Connecting = 0x01,
            /// <summary>
            /// The connection is active.
            /// </summary>
            Connected = 0x02,
            /// <summary>
            /// The connection is shutting itself down.
            /// </summary>
            Disconnecting = 0x03,
            /// <summary>
            /// The connection is disconnected.
            /// </summary>
            Disconnected = 0x04,
            /// <summary>
            /// Connection failed as serial port was already open.
            /// </summary>
            AlreadyOpen = 0x05,
            /// <summary>
            /// Connection failed as serial port was locked by another application.
            /// </summary>
            PortInUse = 0x06,
            /// <summary>
            /// An error has occurred. Please check the log for further details.
            /// </summary>
            Error = 0x07
        }

        /// <summary>
        /// Nothing is done if disabled, without a port, or already starting; the Exchange makes a
        /// concurrent Start return at once instead of opening the port twice.
        /// </summary>
        void Start()
        {
            if (IsEnabled
                && m_port != null && Interlocked.Exchange(ref m_isStarting, s_true) == s_false
            )
            {
                SerialConnectionStatus status;

                // Update status to say we're connecting
                SetConnectionStatusValue((ushort)SerialConnectionStatus.Connecting, Resources.Connecting, false, false);

                // Register for data received
                m_port.DataReceived += m_port_DataReceived;

                // Open the serial port
                Log.Add(Severity.Information, s_logSource, "Opening port: '{0}'", m_port.PortName);
                try
                {
                    m_port.Open();

                    status = SerialConnectionStatus.Connected;
                    Log.Add(Severity.Debug, s_logSource, "Opened port '{0}'", m_port.PortName);
                }
                catch (InvalidOperationException ex)
                {
                    status = SerialConnectionStatus.AlreadyOpen;
                    Log.Add(Severity.Error, s_logSource, "Port '{0}' is already open: {1}", m_port.PortName, ex.Message);
                }
                catch (UnauthorizedAccessException)
                {
                    status = SerialConnectionStatus.PortInUse;
                    Log.Add(Severity.Error, s_logSource, "Access denied opening port '{0}'", m_port.PortName);
                }
                catch (IOException ex)
                {
                    status = SerialConnectionStatus.Error;
                    Log.Add(Severity.Error, s_logSource, "Port '{0}' is in an invalid state: {1}", m_port.PortName, ex.Message);
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    status = SerialConnectionStatus.Error;
                    Log.Add(Severity.Error, s_logSource, "Port '{0}' has some invalid properties: {1}", m_port.PortName, ex.Message);
                }
                catch (ArgumentException)
                {
                    status = SerialConnectionStatus.Error;
                    if (!m_port.PortName.StartsWith("COM", StringComparison.Ordinal))
                    {
                        Log.Add(Severity.Error, s_logSource, "Port name '{0}' must begin with 'COM'", m_port.PortName);
                    }
                    else
                    {
                        Log.Add(Severity.Error, s_logSource, "Port '{0}' has an unsupported file type", m_port.PortName);
                    }
                }

                // Decode the status
                string connectionStatusMessage;
                bool updatePortStatus, isFatalError;
                // Open only yields Connected, AlreadyOpen, PortInUse or Error; the rest of the
                // cases map the enum in full. Only Error is marked fatal.
                switch (status)
                {
                    case SerialConnectionStatus.Disabled:
                        connectionStatusMessage = Resources.ConnectionDisabled;
                        updatePortStatus = false;
                        isFatalError = false;
                        break;

                    case SerialConnectionStatus.Connecting:
                        connectionStatusMessage = Resources.Connecting;
                        updatePortStatus = false;
                        isFatalError = false;
                        break;

                    case SerialConnectionStatus.Connected:
                        connectionStatusMessage = Resources.Connected;
                        updatePortStatus = false;
                        isFatalError = false;
                        break;

                    case SerialConnectionStatus.Disconnecting:
                        connectionStatusMessage = Resources.Disconnecting;
                        updatePortStatus = false;
                        isFatalError = false;
                        break;

                    case SerialConnectionStatus.Disconnected:
                        connectionStatusMessage = Resources.Disconnected;
                        updatePortStatus = true;
                        isFatalError = false;
                        break;

                    case SerialConnectionStatus.AlreadyOpen:
                        connectionStatusMessage = Resources.PortAlreadyOpen;
                        updatePortStatus = true;
                        isFatalError = false;
                        break;

                    case SerialConnectionStatus.PortInUse:
                        connectionStatusMessage = Resources.PortInUse;
                        updatePortStatus = true;
                        isFatalError = false;
                        break;

                    case SerialConnectionStatus.Error:
                        connectionStatusMessage = Resources.Error;
                        updatePortStatus = true;
                        isFatalError = true;
                        break;

                    default:
                        throw new UnexpectedEnumValueException(nameof(status), (ushort)status, typeof(SerialConnectionStatus));
                }

                // Update the status
                SetConnectionStatusValue((ushort)status, connectionStatusMessage, updatePortStatus, isFatalError);

                // Fire the port started event
                OnStarted(m_port);

                // Release the lock
                Interlocked.Exchange(ref m_isStarting, s_false);
            }
        }

        /// <summary>
        /// Handles the <see cref="SerialDecodeEngine"/> starting up.
        /// </summary>
        /// <param name="serialPort">The serial port that was started.</param>
        protected virtual void OnStarted(NativeSerialPort serialPort)
        {
        }

        // Gets whether we are stopping or not
        private int m_isStopping = s_false;

        /// <summary>
        /// Re-entrant calls return at once. The port is only closed when open, so with a closed
        /// port the status is left as it was.
        /// </summary>
        void Stop(bool isFatalError)
        {
            if (Interlocked.Exchange(ref m_isStopping, s_true) == s_false)
            {
                // Fire the engine stopping event
                OnStopping(m_port);

                if (m_port != null)
                {
                    // This is the main port shutdown block, everytime we need to shut down the port we
                    // should call this block.
                    if (m_port.IsOpen)
                    {
                        SetConnectionStatusValue((ushort) SerialConnectionStatus.Disconnecting, Resources.Disconnecting, false, false);

                        // Close the port
                        Log.Add(Severity.Information, s_logSource, "Closing port: '{0}'", m_port.PortName);

                        // Remove the event handler
                        m_port.DataReceived -= m_port_DataReceived;

                        // Taking the read lock makes Close wait for a read in progress on another
                        // thread.
                        lock (m_portShutdownLock)
                        {
                            try
                            {
                                // An IOException on close is ignored because the port is being
                                // given up anyway.
                                m_port.Close();
                            }
                            catch (IOException)
                            {
                                // Don't care
                            }
                        }

                        Log.Add(Severity.Debug, s_logSource, "Closed port: '{0}'", m_port.PortName);

                        // Update the status
                        if (IsEnabled)
                        {
                            // The status reflects IsEnabled when Stop runs, so a disable ends in
                            // Disabled and not Disconnected.
                            SetConnectionStatusValue((ushort)SerialConnectionStatus.Disconnected, Resources.Disconnected, true, isFatalError);
                        }
                        else
                        {
                            SetConnectionStatusValue(s_disabled, Resources.ConnectionDisabled, false, false);
                        }
                    }
                }

                // Release the lock
                Interlocked.Exchange(ref m_isStopping, s_false);
            }
        }

        /// <summary>
        /// Handles the <see cref="SerialDecodeEngine"/> stopping.
        /// </summary>
        /// <param name="serialPort">The serial port that stopped.</param>
        protected virtual void OnStopping(NativeSerialPort serialPort)
        {
        }

        private readonly object m_portShutdownLock = new object();
        /// <summary>
        /// Reads are taken in chunks of at most 16384 bytes, the size of this buffer.
        /// </summary>
        private readonly byte[] m_buffer = new byte[16384];

        // whether we've reported an IO exception or not
        private bool m_reportedIOException;

        /// <summary>
        /// A single shared buffer; only one reader can enter because of the lock.
        /// </summary>
        void m_port_DataReceived(object sender, EventArgs e)
        {
            // Obtain a lock around serial port access so that the port doesn't get closed during whilst we're trying to read the data
            if (Monitor.TryEnter(m_portShutdownLock))
            {
                try
                {
                    int bytesToRead = m_port.BytesToRead;

                    // BytesToRead is sampled once; bytes arriving later wait for the next event. A
                    // read of 0 or less ends the loop.
                    while (bytesToRead != 0)
                    {
                        int bytesRead = m_port.Read(m_buffer, 0, Math.Min(bytesToRead, m_buffer.Length));
                        if (bytesRead <= 0)
                        {
                            break;
                        }

                        // Only the first bytesRead bytes of the buffer are valid.
                        ProcessStreamData(m_buffer, bytesRead);
                        bytesToRead -= bytesRead;
                    }
                }
                catch (IOException ex)
                {
                    // Only report this once
                    if (!m_reportedIOException)
                    {
                        Log.Add(Severity.Warning, s_logSource, "An IOException occurred reading data from the serial port: {0}", ex.Message);
                        m_reportedIOException = true;
                    }
                }
                finally
                {
                    // Release the lock
                    Monitor.Exit(m_portShutdownLock);
                }
            }
        }

        void m_radio_SerialPortChanged(object sender, EventArgs e)
        {
            // The existing port is reused with the new name; if none exists, CreatePort builds one
            // from every radio setting.
            if (m_port != null)
            {
                // Stop the port
                Stop(false);

                Log.Add(Severity.Debug, s_logSource, "Changing port from: '{0}' to: '{1}'", m_port.PortName, m_radio.SerialPort);
                // Each setting change follows the same pattern: stop, change the property while
                // closed, then start.
                m_port.PortName = SerialPortEnumerator.ExtractDeviceName(m_radio.SerialPort);

                // Update the source name
                UpdateSourceName(m_radio.SerialPort);

                // Start the port again
                Start();
            }
            else
            {
                CreatePort(m_radio);
            }
        }

        void m_radio_StopPeriodDurationChanged(object sender, EventArgs e)
        {
            if (m_port != null)
            {
                Stop(false);

                Log.Add(Severity.Debug, s_logSource, "Changing '{0}' stop period from: {1} to: {2}",
                    m_port.PortName, m_port.StopBits, m_radio.StopPeriodDuration);
                m_port.StopBits = m_radio.StopPeriodDuration;

                Start();
            }
        }

        void m_radio_ParityChanged(object sender, EventArgs e)
        {
            if (m_port != null)
            {
                Stop(false);

                Log.Add(Severity.Debug, s_logSource, "Changing '{0}' parity from: {1} to: {2}",
                    m_port.PortName, m_port.Parity, m_radio.Parity);
                m_port.Parity = m_radio.Parity;

                Start();
            }
        }

        void m_radio_DataBitCountChanged(object sender, EventArgs e)
        {
            if (m_port != null)
            {
                Stop(false);

                int dataBits = DecodeDataBits(m_radio.DataBitCount);
                Log.Add(Severity.Debug, s_logSource, "Changing '{0}' data bits from: {1} to: {2}",
                    m_port.PortName, m_port.DataBits, dataBits);
                m_port.DataBits = dataBits;

                Start();
            }
        }

        void m_radio_BaudRateChanged(object sender, EventArgs e)
        {
            if (m_port != null)
            {
                Stop(false);

                Log.Add(Severity.Debug, s_logSource, "Changing '{0}' baud rate from: {1} to: {2}",
                    m_port.PortName, m_port.BaudRate, m_radio.BaudRate);
                m_port.BaudRate = m_radio.BaudRate;

                Start();
            }
        }

        /// <summary>
        /// Converts the enum to the integer bit count the port expects; a value outside Six, Seven
        /// or Eight throws.
        /// </summary>
        private static int DecodeDataBits(SerialPortDataBitCount serialPortDataBitCount)
        {
            int dataBits;
            switch (serialPortDataBitCount)
            {
                case SerialPortDataBitCount.Six:
                    dataBits = 6;
                    break;

                case SerialPortDataBitCount.Seven:
                    dataBits = 7;
                    break;

                case SerialPortDataBitCount.Eight:
                    dataBits = 8;
                    break;

                default:
                    throw new UnexpectedEnumValueException(nameof(serialPortDataBitCount), (int) serialPortDataBitCount, typeof(SerialPortDataBitCount));
            }
            return dataBits;
        }

        /// <summary>
        /// When the radio's port reappears a closed port is reopened; when it vanishes the port is
        /// stopped.
        /// </summary>
        void Instance_AvailableSerialPortsChanged(object sender, EventArgs e)
        {
            if (m_port != null)
            {
                // Determine whether our port is now available
                if (System.Linq.Enumerable.Contains(SerialPortEnumerator.Instance.AvailableSerialPorts, m_radio.SerialPort))
                {
                    // If port is not open, open it
                    if (!m_port.IsOpen)
                    {
                        Start();
                    }
                }
                else
                {
                    Stop(false);
                }
            }
        }
    }
}
