using System;
using System.IO;
using System.Net;
using System.Security;
using System.Windows.Threading;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// This class is an asynchronous send message operation for the LLIP communications with the Chp ECU using the TCP protocol.
    /// It sends a packet of data to the ECU and waits for a response.
    /// </summary>
    public abstract class OSTcpSendMessageOperation : DispatcherObject, IDisposable, ISocketNotifications
    {
        #region Instance Fields
        /// <summary>
        /// The same flag is passed to both ByteStreamReader and ByteStreamWriter, so requests and
        /// responses always use one byte order; false means big-endian.
        /// </summary>
        private readonly bool m_isLittleEndian;
        private Socket m_socket;
        private bool m_sendPending;
        /// <summary>
        /// A non-null stream means a request has been queued and its reply is still awaited.
        /// OnTimeout and OnDisconnect treat null as "nothing in flight" and stay quiet.
        /// </summary>
        private MemoryStream m_responseStream;

        /// <summary>
        /// Start and OnConnect can arrive in either order. Each sets its own flag, and whichever
        /// runs second queues the first packet, so the request goes out exactly once.
        /// </summary>
        private bool m_started;
        private bool m_connected;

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
        /// Decodes a response stream from the LLIP.  This method needs to verify that the packet is valid for the
        /// response this operation is expecting.
        /// </summary>
        /// <remarks>
        /// This method will be called until an answer other than 'NeedMoreData' is returned.  This is to allow the
        /// responses which are larger than the default 64k to be supported.  The last N bytes of the stream will be
        /// available for a second attempt at decoding the packet if required.
        /// </remarks>
        /// <param name="reader">The reader object for the response stream.</param>
        /// <returns>A success, fail or continue response.</returns>
        protected abstract ResponseResult OnDecodeResponse(ByteStreamReader reader);

        /// <summary>
        /// Encodes the message.
        /// </summary>
        /// <param name="writer">The writer object for the message stream.</param>
        protected abstract void OnEncodeMessage(ByteStreamWriter writer);
        #endregion

        #region Constructor
        /// <summary>
        /// Creates a new <see cref="OSTcpSendMessageOperation"/> instance.
        /// </summary>
        /// <param name="address">The target IP address.</param>
        /// <param name="source">The source logging identifier.</param>
        /// <param name="remotePort">The remote port to connect.</param>
#pragma warning disable 109
        [Obsolete("The constructor that supplies the endianness should now be used, this version assumes big-endian")]
#pragma warning restore
        protected OSTcpSendMessageOperation(IPAddress address, string source, int remotePort)
            : this(address, source, remotePort, false)
        { }

        /// <summary>
        /// Creates a new <see cref="OSTcpSendMessageOperation"/> instance.
        /// </summary>
        /// <param name="address">The target IP address.</param>
        /// <param name="source">The source logging identifier.</param>
        /// <param name="remotePort">The remote port to connect.</param>
        /// <param name="isLittleEndian">Is the endianness little-endian?</param>
        protected OSTcpSendMessageOperation(IPAddress address, string source, int remotePort, bool isLittleEndian)
            : this(address, source, remotePort, isLittleEndian, -1)
        { }

        /// <summary>
        /// Creates a new <see cref="OSTcpSendMessageOperation"/> instance.
        /// </summary>
        /// <param name="address">The target IP address.</param>
        /// <param name="source">The source logging identifier.</param>
        /// <param name="remotePort">The remote port to connect.</param>
        /// <param name="isLittleEndian">Is the endianness little-endian?</param>
        /// <param name="millisecondsTimeout">The amount of time to wait for the operation to complete.</param>
        protected OSTcpSendMessageOperation(IPAddress address, string source, int remotePort, bool isLittleEndian, int millisecondsTimeout)
        {
            // Assign the log stream.
            m_source = source;
            m_isLittleEndian = isLittleEndian;

            // Save the end point and create the socket.
            m_endPoint = new IPEndPoint(address, remotePort);
            // Connect is issued from the constructor, so OnConnect may come before or after Start.
            // The m_started/m_connected pair handles both orders.
            m_socket = new Socket(this, millisecondsTimeout);

            // Connect the socket!
            m_socket.Connect(m_endPoint, IPAddress.Any);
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
        ~OSTcpSendMessageOperation()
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
            // Everything here is managed, so the finalizer path (disposing false) releases
            // nothing.
            if (disposing)
            {
                if (m_socket != null)
                {
                    m_socket.Dispose();
                    // Set to null so a second Dispose does not dispose the socket again.
                    m_socket = null;
                }

                // Clean up the memory stream if required.
                CleanUpResponseStream();

                // Set the disposed flag.
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Gets a value indicating if this instance is disposed.
        /// </summary>
        protected bool IsDisposed
        {
            // Deferred dispatcher callbacks read this flag so that OnSuccess and OnFailed do not
            // run on a disposed instance.
            get;
            private set;
        }
        #endregion
        
        #region Public Control Methods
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

                // If we are connected, queue the next packet of data.  Otherwise, when we do connect, the packet will
                // be queued.
                if (m_connected)
                {
                    // Queue the initial packet.
                    QueueNextPacket();
                }
            }
        }
        #endregion

        #region Private Send/Receive Methods
        /// <summary>
        /// m_sendPending must be set before StartWriting, because OnWrite encodes only while it is
        /// true. The fresh response stream also discards any bytes kept from an earlier round, so a
        /// Continue starts decoding from empty.
        /// </summary>
        private void QueueNextPacket()
        {
            // Flag as send pending.
            m_sendPending = true;

            // Create the response stream.
            CreateResponseStream();

            // Now start writing.
            m_socket.StartWriting();
        }

        /// <summary>
        /// Runs on the dispatcher thread through the interface handler. Failure is reported only if
        /// a reply was awaited; a disconnect after success or failure is silent.
        /// </summary>
        private void OnDisconnect()
        {
            // Ignore if we are disposed.
            if (!IsDisposed)
            {
                // No longer waiting for the send.
                m_sendPending = false;

                // If we have a response stream - we are waiting for a response.
                if (m_responseStream != null)
                {
                    // Clean up.
                    CleanUpResponseStream();

                    // Called directly, because this method has already been marshalled to the
                    // dispatcher thread.
                    OnFailed();
                }
            }
        }

        /// <summary>
        /// State is cleared on the calling thread before any marshalling. A timeout or disconnect
        /// that follows then finds no response stream and raises no second failure.
        /// </summary>
        private void OnNotifyFailure()
        {
            // No longer waiting for the send.
            m_sendPending = false;

            // Clean up the response stream.
            CleanUpResponseStream();

            // Handle the thread issue, if we are not on the correct thread, alert it to the fact we have failed.
            if (Dispatcher.CheckAccess())
            {
                // We are on the correct thread - alert the failure..
                OnFailed();
            }
            else
            {
                // We are not on the correct thread, so alert it on the correct thread.
                Dispatcher.BeginInvoke
                    (
                        DispatcherPriority.Normal,
                        new Action(() =>
                            {
                                // If not disposed, then notify.
                                if (!IsDisposed)
                                {
                                    // Dispose may run between BeginInvoke and this call, so
                                    // disposal is checked again here.
                                    OnFailed();
                                }
                            })
                    );
            }
        }

        /// <summary>
        /// Clears state the same way as OnNotifyFailure before reporting, so a later timeout cannot
        /// turn a success into a failure.
        /// </summary>
        private void OnNotifySuccess()
        {
            // No longer waiting for the send.
            m_sendPending = false;

            // Clean up the response stream.
            CleanUpResponseStream();

            // Handle the thread issue, if we are not on the correct thread, alert it to the fact we have succeeded.
            if (Dispatcher.CheckAccess())
            {
                // We are on the correct thread - alert the success.
                OnSuccess();
            }
            else
            {
                // We are not on the correct thread, so alert it on the correct thread.
                Dispatcher.BeginInvoke
                    (
                        DispatcherPriority.Normal,
                        new Action(() =>
                            {
                                // If not disposed, then notify.
                                if (!IsDisposed)
                                {
                                    // Checked again for the same reason as the failure path: the
                                    // instance may be disposed before the dispatcher runs this.
                                    OnSuccess();
                                }
                            })
                    );
            }
        }
        #endregion

        #region Communication Methods
        /// <summary>
        /// Writes packet data to the socket.
        /// </summary>
        /// <param name="packetData">The packet data buffer.</param>
        private unsafe void WritePacket(byte[] packetData)
        {
            // Pin the packet data.
            fixed (byte* dataPtr = &packetData[0])
            {
                // packetData must hold at least one byte, since &packetData[0] on an empty array
                // throws IndexOutOfRangeException. Write may send fewer bytes than asked. For
                // example, 10 bytes sent as 6 then 4 end with offset 10 and size 0.
                var size = packetData.Length;
                int offset = 0;

                // Write the packet to the endpoint.
                while (size > 0)
                {
                    // Write the data.
                    int sent = m_socket.Write(dataPtr, offset, size);

                    // If the write failed, drop out.
                    if (sent < 0)
                    {
                        // A negative count ends the loop, leaving the remaining bytes unsent.
                        break;
                    }

                    // Offset the pointer.
                    offset += sent;
                    size -= sent;
                }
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
            // The buffer must be non-empty for the same reason as WritePacket. A count of zero or
            // less is what OnRead uses to stop draining.
            fixed (byte* dataPtr = &packetData[0])
            {
                // Read the response
                read = m_socket.Read(dataPtr, 0, packetData.Length);
            }

            // Return the amount read.
            return read;
        }
        #endregion

        #region ISocketNotifications Members
        /// <summary>
        /// Extra connect notifications are ignored, so a reconnect never resends the request.
        /// </summary>
        void ISocketNotifications.OnConnect(object sender)
        {
            // If we are already connected - ignore it!
            if (!m_connected)
            {
                // Set the flag.
                m_connected = true;

                // If we have started - queue the first packet.
                if (m_started)
                {
                    // Queue the first packet of data.
                    QueueNextPacket();
                }
            }
        }

        /// <summary>
        /// Failure is reported whether or not Start has been called, because OnNotifyFailure does
        /// not look at m_started.
        /// </summary>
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

        /// <summary>
        /// Marshalled so that the private OnDisconnect can touch the response stream and call
        /// OnFailed on the dispatcher thread.
        /// </summary>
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
        /// One notification can hold several chunks. All of them are appended to the response
        /// stream before any decode. Data read while no response stream exists is read and thrown
        /// away.
        /// </summary>
        void ISocketNotifications.OnRead(object sender)
        {
            // Create a new buffer to hold the received data.
            var packetData = new byte[65535];

            // This may be required again if we need more data from the LLIP.
            bool retry = true;

            // Loop until we need no more data.
            while (retry)
            {
                // Don't unless we need to.
                retry = false;

                // Read in the response.
                bool read = false;
                // Drains the socket until Read reports nothing, so one decode sees every byte that
                // is currently available.
                while (true)
                {
                    // If we read in, then we pass it onto our decoder.
                    int bytesRead = ReadPacket(packetData);

                    // If we read nothing, drop out.
                    if (bytesRead <= 0)
                    {
                        // Read returning zero or a negative count ends the drain for this pass.
                        break;
                    }

                    // Write the response to the stream.
                    if (m_responseStream != null)
                    {
                        // Write the response.
                        m_responseStream.Write(packetData, 0, bytesRead);

                        // Set the flag.
                        read = true;
                    }
                }

                // If we have a response stream - we are waiting for a response.
                if (m_responseStream != null && read)
                {
                    // Rewind the response stream.
                    m_responseStream.Position = 0;

                    // Call the remote call to decode the response.
                    var reader = new ByteStreamReader(m_responseStream, m_isLittleEndian);
                    // The decoder always starts at position 0 of everything collected so far. For
                    // example, after NeedMoreData at 40000 bytes, 30000 more bytes mean the next
                    // decode reads all 70000 from the start.
                    var result = OnDecodeResponse(reader);
                    switch (result)
                    {
                        // QueueNextPacket replaces the response stream and calls OnEncodeMessage
                        // again. The derived class must encode the follow-up request from its own
                        // state.
                        case ResponseResult.Continue:
                            // Queue another packet - required for large responses.
                            QueueNextPacket();
                            break;

                        // OnNotifyFailure nulls the stream, so the outer loop ends and later
                        // timeouts are ignored.
                        case ResponseResult.Failed:
                            // Handle the failure.
                            OnNotifyFailure();
                            break;

                        // OnNotifySuccess nulls the stream as well, which ends the loop and stops
                        // any further reporting for this request.
                        case ResponseResult.Success:
                            // Handle the success.
                            OnNotifySuccess();
                            break;

                        // Moving to the end makes the next chunks append after the bytes already
                        // held. If nothing more is readable in this pass, the read flag stays
                        // false and the loop exits. The next OnRead then continues the same
                        // stream.
                        case ResponseResult.NeedMoreData:
                            // The last N bytes are still left to be decoded, so move back to the end of the stream.
                            m_responseStream.Position = m_responseStream.Seek(0, SeekOrigin.End);

                            // Set the flag so we go around the loop again.
                            retry = true;
                            break;

                        default:
                            // Any other value throws out of the socket notification.
                            throw new UnexpectedEnumValueException(nameof(result), (int)result, typeof(ResponseResult));
                    }
                }
            }
        }

        /// <summary>
        /// Only a request in flight turns a timeout into a failure. Timeouts before Start or after
        /// a result are ignored.
        /// </summary>
        void ISocketNotifications.OnTimeout(object sender)
        {
            // Only notify failure if we are waiting for a response. 
            if (m_responseStream != null)
            {
                // Cause a failure.
                OnNotifyFailure();

                // Log it
                Log.Add(Severity.Error, m_source, m_sendPending ? "Send timed out." : "Timed out waiting for response.");
            }
        }

        /// <summary>
        /// m_sendPending allows one encode and write per QueueNextPacket. It is cleared before
        /// encoding, so repeated write-ready notifications do not resend the request.
        /// OnEncodeMessage runs at write time and sees the state of that moment.
        /// </summary>
        void ISocketNotifications.OnWrite(object sender)
        {
            if (m_sendPending)
            {
                // Stop sending.
                m_sendPending = false;

                // Create a new memory stream to write the data to.
                byte[] packetData;
                // OnEncodeMessage must write at least one byte, or WritePacket throws
                // IndexOutOfRangeException, which this method does not catch.
                using (var packetStream = new MemoryStream())
                {
                    // Create a binary writer with the configured endianness.
                    var writer = new ByteStreamWriter(packetStream, m_isLittleEndian);

                    // Encode the message.
                    OnEncodeMessage(writer);
                    
                    // Copy the packet data into the buffer.
                    packetData = packetStream.ToArray();
                }

                // Keep track of failures.
                bool failed = false;
                // Only SocketException and ObjectDisposedException become a reported failure.
                // Other exceptions propagate to the socket.
                try
                {
                    // Write the packet to the endpoint.
                    WritePacket(packetData);
                }
                catch (SocketException exception)
                {
                    // Log the exception.
                    Log.Add(Severity.Error, m_source, exception.Message);

                    // Flag the failure so it is notified.
                    failed = true;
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

        #region Internal Stream Usage Methods
        /// <summary>
        /// Disposes the previous stream first, so only one response buffer exists at a time.
        /// </summary>
        private void CreateResponseStream()
        {
            // Clean up the old response stream.
            CleanUpResponseStream();

            // Now for the new response stream.
            m_responseStream = new MemoryStream();
        }

        private void CleanUpResponseStream()
        {
            // Do we have a response stream?
            if (m_responseStream != null)
            {
                // Clean it up.
                m_responseStream.Dispose();
                // Null is the "not awaiting a reply" marker that OnTimeout, OnDisconnect and
                // OnRead test.
                m_responseStream = null;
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
            Continue,

            /// <summary>
            /// The operation needs more data.
            /// </summary>
            NeedMoreData
        }
    }
}
