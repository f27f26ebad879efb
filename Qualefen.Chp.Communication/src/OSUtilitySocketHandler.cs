using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Threading;

using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;

using Qualefen.Chp.Communication.OSMessages;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// This class encapsulates handling of a UDP port, used only for the management and configuration
    /// of OS based devices, as opposed to the streaming of data.
    /// </summary>
    public sealed class OSUtilitySocketHandler : DispatcherObject, IDisposable, ISocketNotifications
    {
        #region Instance Fields
        private UdpSocket m_socket;
        /// <summary>
        /// Reused by every OnRead call. Each datagram is read into it and decoded in place,
        /// starting at offset 0.
        /// </summary>
        private readonly byte[] m_readBuffer = new byte[65536];
        /// <summary>
        /// Guards the send queue and the StartWriting call in SendMessage. Socket notifications and
        /// callers on other threads reach the queue only under this lock.
        /// </summary>
        private readonly object m_sendQueueLock = new object();
        /// <summary>
        /// The head is the message in flight. It stays queued until a matching reply arrives or it
        /// is aborted, so messages go out strictly one at a time in the order they were queued.
        /// </summary>
        private readonly Queue<OSUtilitySocketData> m_sendQueue = new Queue<OSUtilitySocketData>();
        private readonly bool m_isLittleEndian;
        /// <summary>
        /// True while the queue head is being sent or its reply is awaited. OnWrite and Retry do
        /// nothing while it is false.
        /// </summary>
        private bool m_waitingForResponse;
        private int m_retryCount;
        /// <summary>
        /// Copied from the head packet only when m_retryCount is 0, so one message keeps its own
        /// limit across all of its retries.
        /// </summary>
        private int m_maxRetries;
        #endregion

        #region Constants
        private const int s_timeOut = 200;
        private const int s_defaultMaxRetries = 10;
        private const string s_logSource = "OSUtilitySocketHandler";
        #endregion

        #region Construction
        /// <summary>
        /// Creates a new <see cref="OSUtilitySocketHandler"/> object.
        /// </summary>
        /// <param name="deviceName">The name for the device associated with this port instance.</param>
        /// <param name="isLittleEndian">Is the endianness little-endian?</param>
        public OSUtilitySocketHandler(string deviceName, bool isLittleEndian)
        {
            // Validate the device name.
            if (string.IsNullOrEmpty(deviceName))
            {
                // An empty name is rejected as well, with the same exception type.
                throw new ArgumentNullException(nameof(deviceName));
            }

            // Save off the endianness.
            m_isLittleEndian = isLittleEndian;

            // Create the underlying UDP socket.
            m_socket = new UdpSocket(this, s_timeOut, "OS Utility Socket - " + deviceName);
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Disposes the object.
        /// </summary>
        /// <remarks>Clears up all resources used by the object.</remarks>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes this instance.
        /// </summary>
        ~OSUtilitySocketHandler()
        {
            Dispose(false);
        }

        /// <summary>
        /// The socket is disposed first, so no further notifications arrive. AbortAll then fails
        /// each queued message.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose the UDP socket if still in use.
                if (m_socket != null)
                {
                    m_socket.Dispose();
                    m_socket = null;
                }

                // Clean up any outstanding sends.
                if (m_waitingForResponse)
                {
                    // AbortAll does nothing once IsDisposed is true, so it must run before the
                    // flag is set below. The failure callbacks run synchronously on the disposing
                    // thread.
                    AbortAll();
                }

                // Set the disposed flag.
                IsDisposed = true;
            }
        }
        #endregion

        #region Event Declarations
        /// <summary>
        /// Called when the a valid message is received on the socket.
        /// </summary>
        public event EventHandler<OSUtilityMessageReceivedEventArgs> MessageReceived;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the UDP port being utilized by the communication.
        /// </summary>
        public IPEndPoint LocalEndpoint
        {
            get
            {
                // Simply wire through to the socket.
                return m_socket.LocalEndPoint;
            }
        }

        /// <summary>
        /// Gets a flag indicating if this port has been disposed.
        /// </summary>
        public bool IsDisposed
        {
            get;
            private set;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Enables the port for communication.
        /// </summary>
        /// <param name="localEndpoint">The local endpoint for the port.</param>
        /// <param name="shareSocket">Allow socket shared or exclusively used</param>
        public void Start(IPEndPoint localEndpoint, bool shareSocket)
        {
            // Validate
            if (localEndpoint == null)
            {
                throw new ArgumentNullException(nameof(localEndpoint));
            }

            // Setup the local endpoint and open the socket.
            m_socket.Initialize(localEndpoint, shareSocket);
        }

        /// <summary>
        /// Sends a message on the port.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="endpoint">The target endpoint.</param>
        public void SendMessage(UtilityMessage message, IPEndPoint endpoint)
        {
            // Just call the main send message.
            SendMessage(message, endpoint, null, s_defaultMaxRetries);
        }

        /// <summary>
        /// Sends a message on the port.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="endpoint">The target endpoint.</param>
        /// <param name="failureCallback">A callback to the caller that the message failed to send.</param>
        public void SendMessage(UtilityMessage message, IPEndPoint endpoint, Action failureCallback)
        {
            // Just call the main send message.
            SendMessage(message, endpoint, failureCallback, s_defaultMaxRetries);
        }

        /// <summary>
        /// Sends a message on the port.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="endpoint">The target endpoint.</param>
        /// <param name="failureCallback">A callback to the caller that the message failed to send.</param>
        /// <param name="maxRetries">
        /// The maximum number of times to retry the message provided there is a fundamental connection error or timeout.
        /// </param>
        public void SendMessage(UtilityMessage message, IPEndPoint endpoint, Action failureCallback, int maxRetries)
        {
            // Validate
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            // Ensure both calls to the socket and queue manipulation are serial
            lock(m_sendQueueLock)
            {
                // Create an OS Socket Data object to hold the message and queue it for sending.
                using (var stream = new System.IO.MemoryStream())
                {
                    // The message is serialised here, when it is queued. Every send and resend of
                    // it reuses these bytes.
                    var writer = new ByteStreamWriter(stream, m_isLittleEndian);

                    // Call the message's serialize method
                    message.Serialize(writer);

                    // Capture the data and add it to the queue.
                    var data = stream.ToArray();
                    // The type name is used only in log text. The identifier is what IsResponseFor
                    // is checked against in OnRead.
                    m_sendQueue.Enqueue(new OSUtilitySocketData(message.GetType().Name, message.GetMessageIdentifier(), data, data.Length, endpoint, failureCallback, maxRetries));
                }
                // Set for every enqueue. If a message is already in flight, the StartWriting below
                // makes OnWrite send the queue head again, not the new message.
                m_waitingForResponse = true;
                
                // Inform the socket it is time to write the queue.
                m_socket.StartWriting();
            }
        }
        #endregion

        #region Private Service and Processing Methods
        /// <summary>
        /// Called by the event proxy when the OS Port has received a message.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        private void OnMessageReceived(OSUtilityMessageReceivedEventArgs args)
        {
            // Ignore if we are disposed.
            Dispatcher.VerifyAccess();
            // VerifyAccess throws when not on the dispatcher thread. This method is reached only
            // through BeginInvoke from OnRead.
            if (!IsDisposed)
            {
                // Call the event.
                if (MessageReceived != null)
                {
                    MessageReceived(this, args);
                }
            }
        }
        #endregion

        #region ISocketNotifications Members
        void ISocketNotifications.OnConnect(object sender)
        {
        }

        /// <summary>
        /// A connect failure aborts only the queue head. Later messages stay queued.
        /// </summary>
        void ISocketNotifications.OnConnectFailed(object sender, SocketException ex)
        {
            // Validate
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex));
            }

            // Send to the Log.
            Log.Add(Severity.Error, s_logSource, ex.Message);

            // Abort the send.
            Abort();
        }

        /// <summary>
        /// Not marshalled here, because Abort does its own dispatcher hand-off.
        /// </summary>
        void ISocketNotifications.OnDisconnect(object sender)
        {
            Abort();
        }

        /// <summary>
        /// Retry does nothing when no reply is awaited, so idle timeouts are harmless.
        /// </summary>
        void ISocketNotifications.OnTimeout(object sender)
        {
            Retry("timeout");
        }

        /// <summary>
        /// Any datagram of one byte or more resets the retry count, even one that does not answer
        /// the head. Unsolicited messages are raised only when the queue is empty; while a message
        /// is in flight, non-matching messages are dropped.
        /// </summary>
        unsafe void ISocketNotifications.OnRead(object sender)
        {
            // Create buffers to receive the message data and the source.
            IPEndPoint endPoint;

            // Pin and fill the data from the buffer
            int count;
            fixed (byte* data = &m_readBuffer[0])
            {
                count = m_socket.Read(data, 0, m_readBuffer.Length, out endPoint);
            }

            // Ensure there is something to return.
            if (count > 0)
            {
                // Convert the data to a message, this can be null
                UtilityMessage message = null;
                using (var memoryStream = new System.IO.MemoryStream(m_readBuffer, false))
                {
                    var reader = new ByteStreamReader(memoryStream, m_isLittleEndian);
                    // Returns null for data it does not recognise. Such a datagram still resets
                    // the retry count but raises no event.
                    message = UtilityMessageFactory.Deserialize(reader);
                }

                // A response has arrived, so the retry count can be reset
                m_retryCount = 0;

                // We are no longer waiting for the response or a retry
                lock(m_sendQueueLock)
                {
                    // There must be a sender details in the queue if we get to this point
                    if (m_sendQueue.Any())
                    {
                        // Get the data - we are looking for the specific response to this message
                        var packetData = m_sendQueue.Peek();
                        // Only a reply matching the head's identifier moves the queue on. Anything
                        // else leaves the head in flight, waiting on its timeout.
                        if (message != null && message.IsResponseFor(packetData.Id))
                        {
                            // Clean up this packet and switch to waiting for a new response if there is more to be sent
                            m_sendQueue.Dequeue();
                            if (m_sendQueue.Any())
                            {
                                m_waitingForResponse = true;
                                // Sends the next queued message without waiting for another
                                // SendMessage.
                                m_socket.StartWriting();
                            }
                            else
                            {
                                m_waitingForResponse = false;
                            }
                        }
                        else
                        {
                            // Reset the message so there is no message received
                            message = null;
                        }
                    }
                    else
                    {
                        // Nothing was in flight, so the message is passed on as unsolicited and
                        // the flag is cleared.
                        m_waitingForResponse = false;
                    }
                }

                // If there is a message to process
                if (message != null)
                {
                    // Callback with the response
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnMessageReceived(new OSUtilityMessageReceivedEventArgs(message, endPoint))));
                }
            }
        }

        /// <summary>
        /// The head is only peeked, not dequeued. A resend writes exactly the same bytes, and only
        /// a matching reply or an abort removes it.
        /// </summary>
        unsafe void ISocketNotifications.OnWrite(object sender)
        {
            if (m_waitingForResponse)
            {
                // Obtain the packet to be sent
                OSUtilitySocketData packet = null;
                lock(m_sendQueueLock)
                {
                    // There must be a sender details in the queue if we get to this point
                    if(m_sendQueue.Any())
                    {
                        packet = m_sendQueue.Peek();
                    }
                }

                // Store off the maximum number of retries
                if(m_retryCount == 0)
                {
                    // Taken only at the first attempt. For example, MaxRetries 3 gives 1 send plus
                    // 3 resends. With an empty queue the limit becomes 0, so the next Retry
                    // aborts.
                    m_maxRetries = packet != null ? packet.MaxRetries : 0;
                }

                if (packet != null)
                {
                    // Error handling flags.
                    bool terminalSocketError = false;
                    bool sent = false;
                    try
                    {
                        // Create the packet to send.
                        fixed (byte* data = &packet.Data[0])
                        {
                            // Make the call to send the packet.
                            m_socket.Write(data, 0, packet.Length, packet.EndPoint);
                        }

                        // Success of the call does not mean the packet is valid, that is for the message to decide.
                        sent = true;
                    }
                    // Deal with any SocketExceptions - these are explicitly generated
                    // by the underlying UdpSocket instance if a failure is encountered.
                    catch (SocketException ex)
                    {
                        // Log it
                        Log.Add(Severity.Error, s_logSource, "Socket error sending '{0}' ({1})", packet.Name, ex.Message);
                        // A non-terminal error is retried against the head's limit. A terminal
                        // error aborts only the head.
                        terminalSocketError = ex.IsTerminalSocketError;
                    }
                    // Handle disposal of the object causing the send to fail - treat it as terminal
                    catch (ObjectDisposedException)
                    {
                        terminalSocketError = true;
                    }

                    // Watch for failures.
                    if (!sent)
                    {
                        if(terminalSocketError)
                        {
                            // A terminal socket error, or disposal of the socket while the application unloads,
                            // means the send cannot succeed - so abort it.
                            Abort();
                        }
                        else
                        {
                            // Notify a failure, this may be caused by endpoint forced closure but that is down
                            // to the user.
                            Retry("socket error");
                        }
                    }
                }
            }
        }
        #endregion

        #region Private Asynchronous Send/Receive Methods
        /// <summary>
        /// The flag and count are cleared synchronously, so timeouts stop at once. Removing the
        /// head and calling its callback happen later on the dispatcher thread. Messages behind it
        /// are not sent until a later SendMessage sets the flag and calls StartWriting.
        /// </summary>
        private void Abort()
        {
            // No longer waiting for response
            if(m_waitingForResponse)
            {
                // We will never receive a response now for the current packet
                m_waitingForResponse = false;

                // If the retry count was set for this message then we are no longer in the read stage.
                m_retryCount = 0;

                // Handle the thread issue, if we are not on the correct thread, alert it to the fact we have failed.
                if(Dispatcher.CheckAccess())
                {
                    // We are on the correct thread - alert the failure.
                    OnAborted();
                }
                else
                {
                    // We are not on the correct thread, so alert it on the correct thread.
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnAborted));
                }
            }
        }

        /// <summary>
        /// The failure callback runs while m_sendQueueLock is held. A callback that calls
        /// SendMessage on the same thread re-enters the lock, which Monitor allows.
        /// </summary>
        private void OnAborted()
        {
            // Ignore if we are disposed.
            if(!IsDisposed)
            {
                lock(m_sendQueueLock)
                {
                    // Call the abort for the current send - we do not use AbortAll here to preserve
                    // messages that were requested to be sent after the initial start for the server.
                    if(m_sendQueue.Any())
                    {
                        var currentData = m_sendQueue.Dequeue();

                        // Notify a failure if the failure delegate is set.
                        if (currentData.FailureCallback != null)
                        {
                            currentData.FailureCallback();
                        }
                    }

                    // Keep sending if a message was queued since the abort, else reset the flag
                    if (m_waitingForResponse && m_sendQueue.Any())
                    {
                        m_retryCount = 0;
                        m_socket.StartWriting();
                    }
                    else
                    {
                        m_waitingForResponse = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reached only from Dispose. It fails every queued message in FIFO order, inside the lock.
        /// </summary>
        private void AbortAll()
        {
            // Ignore if we are disposed.
            if(!IsDisposed)
            {
                lock(m_sendQueueLock)
                {
                    // Abort any pending packets.
                    while (m_sendQueue.Any())
                    {
                        var currentData = m_sendQueue.Dequeue();
                        if (currentData.FailureCallback != null)
                        {
                            currentData.FailureCallback();
                        }
                    }

                    // Reset the waiting for response flag
                    m_waitingForResponse = false;
                }
            }
        }

        /// <summary>
        /// Called when an error occurred that may be reattempted.
        /// </summary>
        /// <param name="after">The string indicating why the retry was needed.</param>
        private void Retry(string after)
        {
            // We are retrying
            if (m_waitingForResponse)
            {
                // Increment the retry count.
                m_retryCount++;

                // Get the name based on whether we have any more requests
                string sendName = null;
                // The count has already been incremented. An empty queue below forces it past the
                // limit, so the abort path is taken.
                lock(m_sendQueueLock)
                {
                    // There must be a sender details in the queue if we get to this point
                    if(m_sendQueue.Any())
                    {
                        sendName = m_sendQueue.Peek().Name;
                    }
                    else
                    {
                        // m_maxRetries + 1 always passes the "> m_maxRetries" test that follows.
                        m_retryCount = m_maxRetries + 1;
                    }
                }

                // Should we try again?  If not - notify a failure.
                if (m_retryCount > m_maxRetries)
                {
                    // Log it.
                    if (!string.IsNullOrEmpty(sendName))
                    {
                        // With an empty queue there is no name, so the failure is not logged, but
                        // Abort still runs.
                        Log.Add(Severity.Error, s_logSource, "Failed to send '{0}' after {1}.", sendName, after);
                    }
                    Abort();
                }
                else
                {
                    // Log it.
                    Log.Add(Severity.Debug, s_logSource, "Retry #{0} sending '{1}' after {2}", m_retryCount, sendName, after);

                    // Go round again!
                    m_socket.StartWriting();
                }
            }
        }
        #endregion

        #region OSUtilitySocketData Class
        /// <summary>
        /// This class handles association of a message to a particular port instance to allow multiple
        /// internal ports on the socket.
        /// </summary>
        private class OSUtilitySocketData : SocketData
        {
            #region Construction
            /// <summary>
            /// Initialise to a new instance of OSUtilitySocketData.
            /// </summary>
            /// <param name="name">The name for the sending data.  This is used for error reporting only.</param>
            /// <param name="messageId">The identifier for the message being sent.</param>
            /// <param name="data">The data buffer.</param>
            /// <param name="length">The length of the data.</param>
            /// <param name="endPoint">The endpoint to send on.</param>
            /// <param name="failureCallback">The callback to invoke should the send fail.</param>
            /// <param name="maxRetries">Maximum number of retries for a single attempt to send</param>
            public OSUtilitySocketData(string name, UtilityMessageId messageId, byte[] data, int length, IPEndPoint endPoint, Action failureCallback, int maxRetries)
                : base(data, length, endPoint)
            {
                this.Name = name;
                this.FailureCallback = failureCallback;
                this.MaxRetries = maxRetries;
                // Compared against incoming messages through IsResponseFor to find the reply to
                // this packet.
                Id = messageId;
            }
            #endregion

            #region Public Properties
            /// <summary>
            /// Gets the name for the data.
            /// </summary>
            public string Name
            {
                get;
            }

            /// <summary>
            /// Gets the failure notification call back operation to call if the send operation fails.
            /// </summary>
            public Action FailureCallback
            {
                get;
            }

            /// <summary>
            /// Gets the maximum number of retries for this send message
            /// </summary>
            public int MaxRetries
            {
                get;
            }

            /// <summary>
            /// Gets the utility message identifier.
            /// </summary>
            public UtilityMessageId Id
            {
                get;
            }
            #endregion
        }
        #endregion
    }
}
