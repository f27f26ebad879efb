namespace DordaVio.Toolset.Ethernet.Send
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Threading;

    using Qualefen.Chp.Communication.OSMessages;

    using DordaVio.Diagnostics;
    using DordaVio.Sockets;
    using DordaVio.Toolset.Ethernet.OSMessages;
    using DordaVio.Toolset.Ethernet.Properties;
    using DordaVio.Toolset.Send;
    using Message = DordaVio.Toolset.Ethernet.OSMessages.OSUdpMessage;

    /// <summary>
    /// Provides a means to send an OS message over UDP.
    /// </summary>
    public sealed class OSUdpMessageSender : IDisposable, ISocketNotifications
    {
        /// <summary>
        /// Socket timeout waiting for a response.
        /// </summary>
        private const int s_socketTimeout = 200;

        /// <summary>
        /// Maximum number of retries.
        /// </summary>
        private const int s_maxRetries = 10;

        /// <summary>
        /// Log source name for this class.
        /// </summary>
        private const string s_logSource = "OSUdpMessageSender";

        /// <summary>
        /// Null message type.
        /// </summary>
        private const string s_nullMessage = "(null)";

        /// <summary>
        /// Timeout when waiting for device connection.
        /// </summary>
        private static readonly TimeSpan s_timeoutForNetworkConnected = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Device name for which connection status is being monitored.
        /// </summary>
        private readonly string m_deviceName;

        /// <summary>
        /// Flag indicating the endianness of the device we are sending to.
        /// </summary>
        private readonly bool m_isLittleEndian;

        /// <summary>
        /// The message being sent.
        /// </summary>
        private Qualefen.Chp.Communication.OSMessages.OSUdpMessage m_message;

        /// <summary>
        /// End point to send the message to.
        /// </summary>
        private readonly IPEndPoint m_endPoint;

        /// <summary>
        /// Checks if data needs to be written to the target.
        /// </summary>
        private bool m_writePending;

        /// <summary>
        /// The reference to target entity - device or simulator.
        /// </summary>
        private UdpSocket m_socket;

        /// <summary>
        /// Signalled on success.
        /// </summary>
        private ManualResetEvent m_signalSuccess = new ManualResetEvent(false);
        
        /// <summary>
        /// Signalled on retry.
        /// </summary>
        private AutoResetEvent m_signalRetry = new AutoResetEvent(false);
        
        /// <summary>
        /// Signalled on terminal error.
        /// </summary>
        private ManualResetEvent m_signalFatalError = new ManualResetEvent(false);

        /// <summary>
        /// Initializes a new instance of the <see cref="OSUdpMessageSender"/> class.
        /// </summary>
        /// <param name="endpoint">The device's IP address and UDP port.</param>
        [Obsolete("The version that takes the isLittleEndian parameter should be used, this version assumes big-endian.")]
        public OSUdpMessageSender(IPEndPoint endpoint)
            : this(endpoint, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OSUdpMessageSender"/> class.
        /// </summary>
        /// <param name="endpoint">The device's IP address and UDP port.</param>
        /// <param name="isLittleEndian">Flag indicating the endianness of the device we are sending to.</param>
        public OSUdpMessageSender(IPEndPoint endpoint, bool isLittleEndian)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }

            m_endPoint = endpoint;
            m_isLittleEndian = isLittleEndian;

            // create a socket for writing data on a random port
            m_socket = new UdpSocket(this, s_socketTimeout, string.Format(CultureInfo.InvariantCulture, "{0} Socket ({1})", s_logSource, s_logSource));

            // Port 0 lets the OS pick a free local port; replies come back to this same socket.
            m_socket.Initialize(new IPEndPoint(IPAddress.Any, 0));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OSUdpMessageSender"/> class.
        /// </summary>
        /// <param name="deviceName">The name by which the target device will be identified in the device connection status.</param>
        /// <param name="endpoint">The device's IP address and UDP port.</param>
        /// <param name="isLittleEndian">Flag indicating the endianness of the device we are sending to.</param>
        public OSUdpMessageSender(string deviceName, IPEndPoint endpoint, bool isLittleEndian)
            : this(endpoint, isLittleEndian)
        {
            // This check runs only after the chained constructor has already created and
            // initialized the socket, so a null name throws with that socket left undisposed.
            if (deviceName == null)
            {
                throw new ArgumentNullException("deviceName");
            }

            // The other constructors leave m_deviceName null, and that null is what gets passed to
            // GetMonitoredDevice and ThrowIfDisconnected.
            m_deviceName = deviceName;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Take yourself off the Finalization queue to prevent finalization from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        /// <filterpriority>2</filterpriority>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_socket != null)
                {
                    m_socket.Dispose();
                    m_socket = null;
                }

                if (m_signalSuccess != null)
                {
                    m_signalSuccess.Dispose();
                    m_signalSuccess = null;
                }

                if (m_signalRetry != null)
                {
                    m_signalRetry.Dispose();
                    m_signalRetry = null;
                }

                if (m_signalFatalError != null)
                {
                    m_signalFatalError.Dispose();
                    m_signalFatalError = null;
                }
            }
        }

        /// <summary>
        /// Gets the message name.
        /// </summary>
        private string MessageName
        {
            get
            {
                if (m_message == null)
                {
                    return s_nullMessage;
                }

                return m_message.GetType().Name;
            }
        }

        /// <summary>
        /// Gets the message display name.
        /// </summary>
        private string MessageDisplayName
        {
            get
            {
                if (m_message == null)
                {
                    return s_nullMessage;
                }

                return m_message.DisplayName;
            }
        }

        /// <summary>
        /// Sends a message to the device.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="cancellationToken">A cancellation token used to cancel the send.</param>
        /// <param name="deviceConnectionStatus">The device connection status object containing the status of devices being monitored.</param>
        [Obsolete("This method is obsolete. Use the one with the OSUdpMessage class from Qualefen.Chp.Communication library.")]
        public void Send(Message message, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            else if (deviceConnectionStatus == null)
            {
                throw new ArgumentNullException("deviceConnectionStatus");
            }

            m_message = message;
            Send(cancellationToken, deviceConnectionStatus);
        }

        /// <summary>
        /// Sends a message to the device.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="cancellationToken">A cancellation token used to cancel the send.</param>
        /// <param name="deviceConnectionStatus">The device connection status object containing the status of devices being monitored.</param>
        public void Send(Qualefen.Chp.Communication.OSMessages.OSUdpMessage message, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            else if (deviceConnectionStatus == null)
            {
                throw new ArgumentNullException("deviceConnectionStatus");
            }

            m_message = message;
            Send(cancellationToken, deviceConnectionStatus);
        }

        /// <summary>
        /// Sends a message to the device.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token used to cancel the send.</param>
        /// <param name="deviceConnectionStatus">The device connection status object containing the status of devices being monitored.</param>
        private void Send(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
        {
            bool successfulWrite = false;
            var monitoredDevice = deviceConnectionStatus.GetMonitoredDevice(this.m_deviceName);
            WaitHandle deviceDisconnectedWaitHandle = monitoredDevice.DisconnectedWaitHandle;
            if (!monitoredDevice.IsConnected)
            {
                // The wait result is ignored: after up to 30 seconds the send goes ahead whether
                // or not the device has connected.
                WaitHandle.WaitAny(new[] { monitoredDevice.ConnectedWaitHandle }, s_timeoutForNetworkConnected);
            }

            // WaitAny returns the lowest index among the signalled handles, so this order sets the
            // priority: cancel, then disconnect, then fatal error, then success, then retry. The
            // case numbers below must match these positions.
            WaitHandle[] waitHandles = new WaitHandle[] { cancellationToken.WaitHandle, deviceDisconnectedWaitHandle, this.m_signalFatalError, this.m_signalSuccess, this.m_signalRetry };
            this.m_signalFatalError.Reset();
            this.m_signalSuccess.Reset();
            this.m_signalRetry.Reset();

            // retries runs from 0 to s_maxRetries inclusive, giving up to 11 attempts. The success
            // and fatal events are manual-reset and are reset above at the start of each send.
            for (int retries = 0; retries <= s_maxRetries; retries++)
            {
                // check that we are on a retry iteration and log it
                if (retries > 0)
                {
                    Log.Add(Severity.Warning, s_logSource, "Attempting to resend '{0}'. Retry #{1}", this.MessageName, retries);
                }

                // OnWrite sends only while this flag is set, so each loop pass puts at most one
                // datagram on the wire.
                this.m_writePending = true;

                // Start the socket write on asynchronously, OnWrite will be called when it completes
                m_socket.StartWriting();

                // The wait is infinite, so the WaitTimeout case is never hit here; timeouts come
                // from the socket's 200 ms timeout through OnTimeout and the retry event.
                switch (WaitHandle.WaitAny(waitHandles, System.Threading.Timeout.InfiniteTimeSpan))
                {
                    case 0: // user cancel
                        Log.Add(Severity.Information, s_logSource, "Canceled sending '{0}'.", this.MessageName);
                        // The cancellation handle is set only once cancellation is requested, so
                        // this always throws OperationCanceledException; the break is not reached.
                        cancellationToken.ThrowIfCancellationRequested();
                        break;
                    case 1: // device disconnected
                        Log.Add(Severity.Standard, s_logSource, "Disconnected sending '{0}'.", this.MessageName);
                        // This is expected to throw for the monitored device. If it returns
                        // instead, the loop moves on to another attempt.
                        deviceConnectionStatus.ThrowIfDisconnected(this.m_deviceName);
                        break;
                    case 2: // terminal fault
                        throw new SendException(
                            string.Format(CultureInfo.CurrentCulture, Resources.SendResult_TerminalSocketSendFailure, this.MessageDisplayName),
                            string.Format(CultureInfo.InvariantCulture, "Terminal failure sending '{0}'.", this.MessageName));
                    case 3: // success
                        successfulWrite = true;
                        break;
                    case 4: // retry
                        // On the last permitted pass, a retry signal becomes a failure instead of
                        // another attempt.
                        if (retries < s_maxRetries)
                        {
                            Log.Add(Severity.Information, s_logSource, "Retry sending '{0}'.", this.MessageName);
                        }
                        else
                        {
                            throw new SendException(
                                string.Format(CultureInfo.CurrentCulture, Resources.SendResult_SocketSendFailure, this.MessageDisplayName),
                                string.Format(CultureInfo.InvariantCulture, "Failed to send '{0}'.", this.MessageName));
                        }

                        break;
                    case WaitHandle.WaitTimeout:
                        if (retries < s_maxRetries)
                        {
                            Log.Add(Severity.Information, s_logSource, "Timeout sending '{0}'.", this.MessageName);
                        }
                        else
                        {
                            throw new SendException(
                                string.Format(CultureInfo.CurrentCulture, Resources.SendResult_TimeoutSendingMessage, this.MessageDisplayName),
                                string.Format(CultureInfo.InvariantCulture, "Timeout sending '{0}'.", this.MessageName));
                        }

                        break;
                    default:
                        throw new InvalidOperationException("Unexpected wait handle result");
                }

                if (successfulWrite)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the packet to socket.
        /// </summary>
        /// <param name="packetData">The packet content.</param>
        private unsafe void WritePacket(byte[] packetData)
        {
            // This requires a non-empty array; indexing element 0 of an empty array throws
            // IndexOutOfRangeException.
            fixed (byte* pointer = &packetData[0])
            {
                m_socket.Write(pointer, 0, packetData.Length, m_endPoint);
            }
        }

        /// <summary>
        /// Reads a packet from the socket.
        /// </summary>
        /// <param name="packetData">A structure to read to.</param>
        /// <returns>Number of bytes read.</returns>
        private unsafe int ReadPacket(byte[] packetData)
        {
            IPEndPoint packetDataSender;

            int read;
            fixed (byte* pointer = &packetData[0])
            {
                // The sender's address is ignored, so any datagram arriving on this port is
                // treated as the reply.
                read = m_socket.Read(pointer, 0, packetData.Length, out packetDataSender);
            }

            return read;
        }

        #region ISocketNotifications Members

        /// <summary>
        /// Called when connected a new client.
        /// </summary>
        /// <param name="sender">The notification sender.</param>
        public void OnConnect(object sender)
        {
        }

        /// <summary>
        /// Called a socket connect operation failed.
        /// </summary>
        /// <param name="sender">The notification sender.</param>
        /// <param name="exception">The socket error as an exception.</param>
        public void OnConnectFailed(object sender, SocketException exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            Log.Add(Severity.Information, s_logSource, "Connection failed ({0})", exception.Message);
            // Every socket fault that is not terminal signals the retry event; the Send loop
            // decides whether a retry remains.
            m_signalRetry.Set();
        }

        /// <summary>
        /// Called when disconnected.
        /// </summary>
        /// <param name="sender">The notification sender.</param>
        public void OnDisconnect(object sender)
        {
            Log.Add(Severity.Information, s_logSource, "Disconnected");
            m_signalRetry.Set();
        }

        /// <summary>
        /// Called when timed out.
        /// </summary>
        /// <param name="sender">The notification sender.</param>
        public void OnTimeout(object sender)
        {
            Log.Add(Severity.Information, s_logSource, "Timeout sending '{0}'", this.MessageName);
            m_signalRetry.Set();
        }

        /// <summary>
        /// Called when all data has been written.
        /// </summary>
        /// <param name="sender">The notification sender.</param>
        public void OnWrite(object sender)
        {
            if (m_writePending)
            {
                // The flag is cleared before encoding, so repeated write-ready notifications
                // within one attempt do not send duplicates.
                m_writePending = false;

                // form packet data into a buffer
                byte[] packetData;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    ByteWriter writer = new ByteWriter(memoryStream, m_isLittleEndian);
                    m_message.EncodeMessage(writer);
                    packetData = memoryStream.ToArray();
                }

                // write the data
                try
                {
                    WritePacket(packetData);
                }
                catch (SocketException socketException)
                {
                    Log.Add(Severity.Standard, s_logSource, "Socket error sending '{0}' Message ({1})", this.MessageName, socketException.Message);
                    // Only non-terminal socket errors are retried. Terminal ones, and a socket
                    // already disposed, end the send with a SendException.
                    if (!socketException.IsTerminalSocketError)
                    {
                        m_signalRetry.Set();
                    }
                    else
                    {
                        m_signalFatalError.Set();
                    }
                }
                catch (ObjectDisposedException)
                {
                    m_signalFatalError.Set();
                }
            }
        }

        /// <summary>
        /// Called when data has been read.
        /// </summary>
        /// <param name="sender">The notification sender.</param>
        public void OnRead(object sender)
        {
            // read from the socket
            byte[] inputPacketData = new byte[65535];
            // Datagrams shorter than 4 bytes are ignored without signalling anything, so that
            // attempt ends only on a socket timeout.
            if (ReadPacket(inputPacketData) >= 4)
            {
                // decode packet data into a buffer
                using (Stream stream = new MemoryStream(inputPacketData, false))
                {
                    ByteReader reader = new ByteReader(stream, m_isLittleEndian);

                    bool decodeSuccess;
                    // The message is matched by its runtime type, so the DecodeResponse of the
                    // library type is used when the older type is not the one being sent.
                    Message message = this.m_message as Message;
                    if (message != null)
                    {
                        decodeSuccess = message.DecodeResponse(reader);
                    }
                    else
                    {
                        decodeSuccess = m_message.DecodeResponse(reader);
                    }

                    if (decodeSuccess)
                    {
                        m_signalSuccess.Set();
                    }
                    else
                    {
                        Log.Add(Severity.Information, s_logSource, "Failed to decode response to '{0}'", this.MessageName);
                        // A reply that cannot be decoded counts as a failed attempt, and the
                        // message is sent again.
                        m_signalRetry.Set();
                    }
                }
            }
        }

        #endregion
    }
}
