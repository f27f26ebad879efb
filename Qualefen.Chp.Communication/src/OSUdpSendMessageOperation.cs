using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows.Threading;

using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;

using Qualefen.Chp.Communication.OSMessages;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// This class is an asynchronous send message operation for the LLIP communications with the Chp ECU.  It
    /// sends a packet of data to the ECU and waits for a response.
    /// </summary>
    public abstract class OSUdpSendMessageOperation : DispatcherObject, IDisposable, ISocketNotifications
    {
        #region Constants
        /// <summary>
        /// Passed to UdpSocket as its timeout. Each timeout while a reply is awaited costs one
        /// retry.
        /// </summary>
        private const int s_timeOut = 200;
        /// <summary>
        /// Retry fails once the count exceeds this value. That allows 1 original send plus 10
        /// resends, 11 sends in all.
        /// </summary>
        private const int s_maxRetries = 10;
        #endregion

        #region Instance Fields
        private readonly bool m_isLittleEndian;
        private UdpSocket m_socket;
        /// <summary>
        /// True from Start until a result is reported. OnWrite, OnRead, OnTimeout and OnDisconnect
        /// all do nothing while it is false.
        /// </summary>
        private bool m_waitingForResponse;

        private bool m_started;
        /// <summary>
        /// Shared by timeouts and non-terminal socket errors. Reset to 0 whenever a reply of 4 or
        /// more bytes is decoded.
        /// </summary>
        private int m_retryCount;

        private readonly IPEndPoint m_endPoint;
        private readonly string m_source;
        #endregion

        #region Abstract Methods
        /// <summary>
        /// Called when the operation is successful.
        /// </summary>
        protected abstract void OnSuccess();

        /// <summary>
        /// Called when the operation has failed.
        /// </summary>
        protected abstract void OnFailed();

        /// <summary>
        /// Encodes the message.
        /// </summary>
        /// <param name="writer">The writer object for the message stream.</param>
        protected abstract void OnEncodeMessage(ByteStreamWriter writer);
        #endregion

        #region Constructor
        /// <summary>
        /// Creates a new <see cref="OSUdpSendMessageOperation"/> instance.
        /// </summary>
        /// <param name="address">The target IP address.</param>
        /// <param name="isLittleEndian">Is the little endian flag set?</param>
        /// <param name="source">The source logging identifier.</param>
        /// <param name="remotePort">The remote port to connect.</param>
        /// <param name="identifier">The identifier used in the socket name.</param>
        protected OSUdpSendMessageOperation(IPAddress address, bool isLittleEndian, string source, int remotePort, string identifier)
        {
            // Validate
            if (identifier == null)
            {
                throw new ArgumentNullException(nameof(identifier));
            }

            // Assign the log stream.
            m_source = source;
            m_isLittleEndian = isLittleEndian;

            // Save the end point and create the socket.
            m_endPoint = new IPEndPoint(address, remotePort);

            // Set up the socket.
            m_socket = new UdpSocket(this, s_timeOut, string.Format(CultureInfo.InvariantCulture, "{0} Socket {1}", m_source, identifier));

            // Connect the socket!
            m_socket.Initialize(new IPEndPoint(IPAddress.Any, 0));
        }
        #endregion

        #region IDisposable Members.
        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes this instance.
        /// </summary>
        ~OSUdpSendMessageOperation()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes of this object, called from <see cref="Dispose()"/> and the <see cref="Object.Finalize"/> method.
        /// </summary>
        /// <param name="disposing">
        /// true to release both managed and unmanaged resources;
        /// false to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose of the socket.
                if (m_socket != null)
                {
                    m_socket.Dispose();
                    m_socket = null;
                }

                // Set the disposed flag.
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Gets a value indicating if this instance is disposed.
        /// </summary>
        protected bool IsDisposed
        {
            get;
            private set;
        }
        #endregion

        #region Public Send/Receive Methods
        /// <summary>
        /// Starts the operation.
        /// </summary>
        protected void Start()
        {
            // Set the started flag.
            if (!m_started)
            {
                // Set the flag.
                m_started = true;

                // Flag the fact we need to wait for a response.
                m_waitingForResponse = true;

                // Start the socket writing, ready for the write operation which sends the packet.
                m_socket.StartWriting();
            }
        }
        #endregion

        #region Private Access Methods
        private void OnSuccessCallback()
        {
            // Used only for calls deferred through the dispatcher. Dispose may have run before the
            // call arrives.
            if (!IsDisposed)
            {
                OnSuccess();
            }
        }

        private void OnFailedCallback()
        {
            if (!IsDisposed)
            {
                OnFailed();
            }
        }

        /// <summary>
        /// Decodes a response stream from the LLIP.  This method needs to verify that the packet is valid for the
        /// response this operation is expecting.
        /// </summary>
        /// <param name="reader">The reader object for the response stream.</param>
        /// <returns>A success, fail or continue response.</returns>
        protected virtual ResponseResult OnDecodeResponse(ByteStreamReader reader)
        {
            // Validate
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // Assume success, there may be none, the response may be okay - or we may get a failed acknowledgement
            var result = ResponseResult.Success;

            // Get the acknowledgement message.
            var ack = UtilityMessageFactory.Deserialize(reader) as AcknowledgementMessage;
            // The cast gives null when the datagram decodes to any message other than an
            // AcknowledgementMessage. Only an acknowledgement whose ErrorCode is Success yields
            // Success. This default never returns Continue; only an override can.
            if (ack == null || ack.ErrorCode != OSError.Success)
            {
                result = ResponseResult.Failed;
            }

            // Return the result.
            return result;
        }

        /// <summary>
        /// The flag is cleared before OnFailed, so a disconnect reports at most one failure and
        /// only while a reply is awaited.
        /// </summary>
        private void OnDisconnect()
        {
            // Only fail if we are waiting for a response.
            if (m_waitingForResponse)
            {
                // No longer waiting.
                m_waitingForResponse = false;

                // Failed.
                OnFailed();
            }
        }

        /// <summary>
        /// The flag is cleared on the calling thread before marshalling. Timeouts and reads that
        /// arrive before the dispatcher runs are then ignored.
        /// </summary>
        private void OnNotifyFailure()
        {
            // No longer waiting.
            m_waitingForResponse = false;

            // Handle the thread issue, if we are not on the correct thread, alert it to the fact we have failed.
            if (Dispatcher.CheckAccess())
            {
                // We are on the correct thread - alert the failure..
                OnFailed();
            }
            else
            {
                // We are not on the correct thread, so alert it on the correct thread.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnFailedCallback));
            }
        }

        /// <summary>
        /// The flag is cleared at once, as in the failure path, so no retry starts after the
        /// success is queued.
        /// </summary>
        private void OnNotifySuccess()
        {
            // No longer waiting.
            m_waitingForResponse = false;

            // Handle the thread issue, if we are not on the correct thread, alert it to the fact we have succeeded.
            if (Dispatcher.CheckAccess())
            {
                // We are on the correct thread - alert the success.
                OnSuccess();
            }
            else
            {
                // We are not on the correct thread, so alert it on the correct thread.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnSuccessCallback));
            }
        }
        #endregion

        #region Private Stream Read/Write Methods
        /// <summary>
        /// Writes packet data to the socket.
        /// </summary>
        /// <param name="packetData">The packet data buffer.</param>
        private unsafe void WritePacket(byte[] packetData)
        {
            // Just write the packet to the endpoint....
            fixed (byte* dataPtr = &packetData[0])
            {
                // The socket is not connected, so every datagram, resends included, carries
                // m_endPoint explicitly.
                m_socket.Write(dataPtr, 0, packetData.Length, m_endPoint);
            }
        }

        /// <summary>
        /// Reads packet data from the socket.
        /// </summary>
        /// <param name="packetData">The packet data buffer.</param>
        private unsafe int ReadPacket(byte[] packetData)
        {
            // Pin the packet data.
            int read;
            fixed (byte* dataPtr = &packetData[0])
            {
                // Read the response
                IPEndPoint source;
                // The sender's endpoint is not used. A reply is judged only by what
                // OnDecodeResponse makes of its content.
                read = m_socket.Read(dataPtr, 0, packetData.Length, out source);
            }

            // Return the amount read.
            return read;
        }
        #endregion

        #region ISocketNotifications Members
        /// <summary>
        /// A UDP socket has no connect stage, so there is nothing to do here.
        /// </summary>
        void ISocketNotifications.OnConnect(object sender)
        { }

        void ISocketNotifications.OnConnectFailed(object sender, SocketException exception)
        {
            // Validate
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            // Alert the failed event.
            OnNotifyFailure();

            // Log it
            Log.Add(Severity.Error, m_source, exception.Message);
        }

        void ISocketNotifications.OnDisconnect(object sender)
        {
            // This will happen on the correct thread.
            if (Dispatcher.CheckAccess())
            {
                // We are on the correct thread, let's get to it.
                OnDisconnect();
            }
            else
            {
                // Invoke on the correct thread.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnDisconnect));
            }
        }

        /// <summary>
        /// Each notification reads one datagram. Anything shorter than 4 bytes, or arriving when no
        /// reply is awaited, is ignored and does not reset the retry count.
        /// </summary>
        void ISocketNotifications.OnRead(object sender)
        {
            // Create a new buffer to read the data into.
            var packetData = new byte[65535];

            // Read in the response
            int bytesRead = ReadPacket(packetData);

            // Only care about responses to messages, and only if it's the right size.
            if (m_waitingForResponse && bytesRead >= 4)
            {
                // Create the response stream.
                ResponseResult result;
                using (Stream responseStream = new MemoryStream(packetData, false))
                {
                    // Create the response reader stream.
                    var reader = new ByteStreamReader(responseStream, m_isLittleEndian);

                    // Decode the response.
                    result = OnDecodeResponse(reader);
                }

                // We have received a response - therefore the retry count can be reset
                m_retryCount = 0;

                // Handle the response.
                switch (result)
                {
                    // m_waitingForResponse stays true, so OnWrite runs OnEncodeMessage again for
                    // the next request.
                    case ResponseResult.Continue:
                        // Continue by queuing another packet - required for large responses.
                        m_socket.StartWriting();
                        break;

                    case ResponseResult.Failed:
                        // Handle the failure.
                        OnNotifyFailure();
                        break;

                    case ResponseResult.Success:
                        // Handle the success.
                        OnNotifySuccess();
                        break;

                    default:
                        // Any other value throws out of the socket notification.
                        throw new UnexpectedEnumValueException(nameof(result), (int)result, typeof(ResponseResult));
                }
            }
        }

        /// <summary>
        /// Timeouts that arrive outside a request are ignored and do not use up retries.
        /// </summary>
        void ISocketNotifications.OnTimeout(object sender)
        {
            if(m_waitingForResponse)
            {
                Retry("time out");
            }
        }

        /// <summary>
        /// The message is encoded again on every write, including resends, so OnEncodeMessage must
        /// give the same request each time unless a Continue was intended.
        /// </summary>
        void ISocketNotifications.OnWrite(object sender)
        {
            if(m_waitingForResponse)
            {
                // Create a new memory stream to write the data to.
                byte[] packetData;
                using(var packetStream = new MemoryStream())
                {
                    // Create a binary writer with the configured endianness.
                    var writer = new ByteStreamWriter(packetStream, m_isLittleEndian);

                    // Call the operations specific usage.
                    OnEncodeMessage(writer);

                    // Copy the packet data into the buffer.
                    packetData = packetStream.ToArray();
                }

                // Keep track of failures.
                bool failed = false;
                // A non-terminal SocketException is retried and counts against s_maxRetries, like
                // a timeout. A terminal error or a disposed socket fails at once.
                try
                {
                    // Write the packet to the endpoint.
                    WritePacket(packetData);
                }
                catch(SocketException exception)
                {
                    // Log the exception.
                    Log.Add(Severity.Error, m_source, "Socket error sending OS UDP Message ({0})", exception.Message);

                    // Decide on what to do
                    if (!exception.IsTerminalSocketError)
                    {
                        Retry("socket error");
                    }
                    else
                    {
                        // Flag the failure so it is notified.
                        failed = true;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Flag the failure so it is notified.
                    failed = true;
                }

                // Watch for failures.
                if (failed)
                {
                    // Didn't get through - so notify failure and return from the write.
                    OnNotifyFailure();
                }
            }
        }
        #endregion

        #region Private Retry Methods
        /// <summary>
        /// The count is incremented before the test. Calls 1 to 10 resend, and the 11th call
        /// reports failure.
        /// </summary>
        private void Retry(string failureType)
        {
            // Increment the retry count
            m_retryCount++;

            // Fail it if the max retry count has been reached
            if (m_retryCount > s_maxRetries)
            {
                // Log it!
                Log.Add(Severity.Error, m_source, "Failed to send OS UDP message after {0}.", failureType);
                // OnNotifyFailure clears m_waitingForResponse, so later timeouts stop calling
                // Retry.
                OnNotifyFailure();
            }
            else
            {
                // Log it!
                Log.Add(Severity.Debug, m_source, "Attempting to resend OS UDP message after {0}. Retry #{1}", failureType, m_retryCount);

                // Go round again!
                m_socket.StartWriting();
            }
        }
        #endregion

        /// <summary>
        /// The results of decoding a response.
        /// </summary>
        protected enum ResponseResult
        {
            /// <summary>
            /// The operation has failed.
            /// </summary>
            Failed,

            /// <summary>
            /// The operation has succeeded.
            /// </summary>
            Success,

            /// <summary>
            /// The operation should be continued.
            /// </summary>
            Continue
        }
    }
}
