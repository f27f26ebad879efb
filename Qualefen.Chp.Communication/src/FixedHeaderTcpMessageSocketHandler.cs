using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    ///     Communicates with a CHP Engine using a TCP socket. The socket is non-blocking.
    /// </summary>
    public abstract class FixedHeaderTcpMessageSocketHandler : IDisposable, ISocketNotifications
    {
        private const string s_logSource = "FixedHeaderTcpMessageSocketHandler";
        private const int s_maxDataChunkBytes = 16384;

        protected abstract int GetResponseSizeFromHeader(ByteStreamReader reader);
        protected abstract bool DecodeResponse(ByteStreamReader reader);

        /// <summary>Creates a new, unconnected <see cref="FixedHeaderTcpMessageSocketHandler"/> instance.</summary>
        /// <param name="remoteEndPoint">The remote end point to use.</param>
        /// <param name="sendOverhead">The size of the protocol overhead in a send packet.</param>
        /// <param name="responseHeaderSize">The size of the header in any response.</param>
        /// <exception cref="ArgumentNullException"><paramref name="remoteEndPoint"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="sendOverhead"/> or <paramref name="responseHeaderSize"/> is not positive.</exception>
        [Obsolete("The constructor that supplies the endianness should now be used, this version assumes big-endian")]
        protected FixedHeaderTcpMessageSocketHandler(IPEndPoint remoteEndPoint, int sendOverhead, int responseHeaderSize)
            : this(remoteEndPoint, sendOverhead, responseHeaderSize, false)
        {
        }

        /// <summary>Creates a new, unconnected <see cref="FixedHeaderTcpMessageSocketHandler"/> instance.</summary>
        /// <param name="remoteEndPoint">The remote end point to use.</param>
        /// <param name="sendOverhead">The size of the protocol overhead in a send packet.</param>
        /// <param name="responseHeaderSize">The size of the header in any response.</param>
        /// <param name="isLittleEndian">Whether the engine instance is little or big endian.</param>
        /// <exception cref="ArgumentNullException"><paramref name="remoteEndPoint"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="sendOverhead"/> or <paramref name="responseHeaderSize"/> is not positive.</exception>
        protected FixedHeaderTcpMessageSocketHandler(
            IPEndPoint remoteEndPoint,
            int sendOverhead,
            int responseHeaderSize,
            bool isLittleEndian)
            : this(
                remoteEndPoint,
                sendOverhead,
                responseHeaderSize,
                Timeout.InfiniteTimeSpan,
                isLittleEndian)
        {
        }

        /// <summary>Creates a new, unconnected <see cref="FixedHeaderTcpMessageSocketHandler"/> instance.</summary>
        /// <param name="deviceName">The name of the device to which this handler is communicating.</param>
        /// <param name="remoteEndPoint">The remote end point to use.</param>
        /// <param name="sendOverhead">The size of the protocol overhead in a send packet.</param>
        /// <param name="responseHeaderSize">The size of the header in any response.</param>
        /// <exception cref="ArgumentNullException"><paramref name="deviceName"/> or <paramref name="remoteEndPoint"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="sendOverhead"/> or <paramref name="responseHeaderSize"/> is not positive.</exception>
        [Obsolete("The constructor that supplies the endianness should now be used, this version assumes big-endian")]
        protected FixedHeaderTcpMessageSocketHandler(string deviceName, IPEndPoint remoteEndPoint, int sendOverhead, int responseHeaderSize)
            : this(deviceName, remoteEndPoint, sendOverhead, responseHeaderSize, false)
        {
        }

        /// <summary>Creates a new, unconnected <see cref="FixedHeaderTcpMessageSocketHandler"/> instance.</summary>
        /// <param name="deviceName">The name of the device to which this handler is communicating.</param>
        /// <param name="remoteEndPoint">The remote end point to use.</param>
        /// <param name="sendOverhead">The size of the protocol overhead in a send packet.</param>
        /// <param name="responseHeaderSize">The size of the header in any response.</param>
        /// <param name="isLittleEndian">Whether the engine instance is little or big endian.</param>
        /// <exception cref="ArgumentNullException"><paramref name="remoteEndPoint"/> or <paramref name="deviceName"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="sendOverhead"/> or <paramref name="responseHeaderSize"/> is not positive.</exception>
        protected FixedHeaderTcpMessageSocketHandler(
            string deviceName,
            IPEndPoint remoteEndPoint,
            int sendOverhead,
            int responseHeaderSize,
            bool isLittleEndian)
            : this(
                remoteEndPoint,
                sendOverhead,
                responseHeaderSize,
                Timeout.InfiniteTimeSpan,
                isLittleEndian)
        {
            if (deviceName == null)
            {
                throw new ArgumentNullException(nameof(deviceName));
            }
        }

        private readonly object m_sendSyncLock = new object();
        private DordaVio.Sockets.Socket m_socket;
        private AutoResetEvent m_connected = new AutoResetEvent(false);
        private AutoResetEvent m_connectionFailed = new AutoResetEvent(false);
        private ManualResetEvent m_disconnected = new ManualResetEvent(false);    // stays set: the socket does not come back
        private AutoResetEvent m_terminalSocketError = new AutoResetEvent(false);
        private AutoResetEvent m_responseReceived = new AutoResetEvent(false);
        private AutoResetEvent m_timeout = new AutoResetEvent(false);
        private byte[] m_readBuffer;
        private int m_bytesRead;
        private IProgress<int> m_progress;    // progress is reported with the raw data in bytes
        private bool m_success;               // was the message returned from the engine deemed successful?
        private byte[] m_sendMessageBuffer;   // the data to send
        private int m_bytesSent;
        private int m_dataSetBytesSent;
        private readonly int m_sendOverhead;
        private readonly int m_responseHeaderSize;

        /// <summary>Creates a new, unconnected <see cref="FixedHeaderTcpMessageSocketHandler" /> instance.</summary>
        /// <param name="remoteEndPoint">The remote end point to use.</param>
        /// <param name="sendOverhead">The size of the protocol overhead in a message.</param>
        /// <param name="responseHeaderSize">The size of the header in any response.</param>
        /// <param name="timeout">The socket timeout to use.</param>
        /// <param name="isLittleEndian">Whether the engine instance is little or big endian.</param>
        /// <exception cref="ArgumentNullException"><paramref name="remoteEndPoint" /> is <see langword="null" />.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="sendOverhead" /> or <paramref name="responseHeaderSize" /> is not positive.</exception>
        protected FixedHeaderTcpMessageSocketHandler(
            IPEndPoint remoteEndPoint,
            int sendOverhead,
            int responseHeaderSize,
            TimeSpan timeout,
            bool isLittleEndian)
        {
            if (remoteEndPoint == null)
            {
                throw new ArgumentNullException(nameof(remoteEndPoint));
            }

            if (sendOverhead <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sendOverhead));
            }

            if (responseHeaderSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(responseHeaderSize));
            }

            this.RemoteEndPoint = remoteEndPoint;
            m_sendOverhead = sendOverhead;
            m_responseHeaderSize = responseHeaderSize;
            this.IsLittleEndian = isLittleEndian;
            this.SocketTimeout = timeout;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_socket != null)
                {
                    m_socket.Dispose();
                    m_socket = null;
                }

                if (m_connected != null)
                {
                    m_connected.Dispose();
                    m_connected = null;
                }

                if (m_connectionFailed != null)
                {
                    m_connectionFailed.Dispose();
                    m_connectionFailed = null;
                }

                if (m_disconnected != null)
                {
                    m_disconnected.Dispose();
                    m_disconnected = null;
                }

                if (m_terminalSocketError != null)
                {
                    m_terminalSocketError.Dispose();
                    m_terminalSocketError = null;
                }

                if (m_responseReceived != null)
                {
                    m_responseReceived.Dispose();
                    m_responseReceived = null;
                }
            }
        }

        /// <summary>Gets the remote endpoint used by this handler.</summary>
        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>Returns <see langword="true"/> if this devices uses a little-endian for bytes in memory, <see langword="false"/> if big-endian.</summary>
        public bool IsLittleEndian { get; private set; }

        public TimeSpan SocketTimeout { get; }

        /// <summary>Connects to the remote node.</summary>
        /// <param name="cancellationToken">The token used to cancel the connection attempt.</param>
        /// <param name="disconnectedWaitHandle">A wait handle that is signalled when the device is disconnected.</param>
        /// <param name="onDeviceDisconnected">The action to execute when the device is disconnected.</param>
        /// <exception cref="ArgumentNullException"><paramref name="disconnectedWaitHandle" /> or <paramref name="onDeviceDisconnected" /> is <see langword="null" />.</exception>
        /// <returns>A <see cref="Task" /> to enable the caller to determine the connection status.</returns>
        public async Task<SocketHandlerResult> Connect(
            CancellationToken cancellationToken,
            WaitHandle disconnectedWaitHandle,
            Action onDeviceDisconnected)
        {
            if (disconnectedWaitHandle == null)
            {
                throw new ArgumentNullException(nameof(disconnectedWaitHandle));
            }

            if (onDeviceDisconnected == null)
            {
                throw new ArgumentNullException(nameof(onDeviceDisconnected));
            }

            m_socket = new DordaVio.Sockets.Socket(this, (int)(this.SocketTimeout.Ticks / TimeSpan.TicksPerMillisecond));
            m_socket.Connect(this.RemoteEndPoint, IPAddress.Any);

            return await Task.Run(
                () =>
                    {
                        var result = SocketHandlerResult.Failed;
                        switch (WaitAny(
                            m_connected,
                            m_connectionFailed,
                            m_disconnected,
                            cancellationToken.WaitHandle,
                            disconnectedWaitHandle))
                        {
                            case 0:
                                // connected successfully
                                result = SocketHandlerResult.Succeeded;
                                break;

                            case 1:
                                Log.Add(Severity.Information, s_logSource, "Connect failed");
                                result = SocketHandlerResult.TerminallyFailed;
                                break;

                            case 2:
                                Log.Add(Severity.Information, s_logSource, "Connect failed (socket disconnected)");
                                result = SocketHandlerResult.Failed;
                                break;

                            case 3:
                                Log.Add(Severity.Information, s_logSource, "Connect failed (canceled)");
                                cancellationToken.ThrowIfCancellationRequested();
                                break;

                            case 4:
                                Log.Add(Severity.Information, s_logSource, "Connect failed (device disconnected)");
                                onDeviceDisconnected();
                                break;

                            default:
                                throw new InvalidOperationException(); // we never get here - wait handle index out of range
                        }

                        return result;
                    });
        }

        /// <summary>Sends a message to the remote node.</summary>
        /// <param name="message">The message to send to the remote node.</param>
        /// <param name="progress">The progress reporter to use to update caller(s) on the send progress.</param>
        /// <param name="cancellationToken">The token used to cancel the send operation.</param>
        /// <param name="disconnectedWaitHandle">A wait handle that is signalled when the device is disconnected.</param>
        /// <param name="onDeviceDisconnected">The action to execute when the device is disconnected.</param>
        /// <exception cref="ArgumentNullException"><paramref name="message" />, <paramref name="disconnectedWaitHandle" /> or <paramref name="onDeviceDisconnected" /> is <see langword="null" />.</exception>
        /// <exception cref="InvalidOperationException">A message is still being sent.</exception>
        /// <returns>A <see cref="Task" /> to enable the caller to determine the response from the remote node.</returns>
        public async Task<SocketHandlerResult> SendMessage(
            MemoryStream message,
            IProgress<int> progress,
            CancellationToken cancellationToken,
            WaitHandle disconnectedWaitHandle,
            Action onDeviceDisconnected)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (disconnectedWaitHandle == null)
            {
                throw new ArgumentNullException(nameof(disconnectedWaitHandle));
            }

            if (onDeviceDisconnected == null)
            {
                throw new ArgumentNullException(nameof(onDeviceDisconnected));
            }

            lock (m_sendSyncLock)
            {
                if (m_sendMessageBuffer != null)
                {
                    throw new InvalidOperationException("A message is still being sent.");
                }

                m_progress = progress;
                m_bytesSent = 0;
                m_dataSetBytesSent = 0;
                m_sendMessageBuffer = message.ToArray();

                m_socket.StartWriting();
            }

            return await Task.Run(
                () =>
                    {
                        var result = SocketHandlerResult.Failed;
                        var index = WaitAny(
                            m_responseReceived,
                            m_disconnected,
                            m_terminalSocketError,
                            m_timeout,
                            cancellationToken.WaitHandle,
                            disconnectedWaitHandle);
                        lock (m_sendSyncLock)
                        {
                            // the send is over, whether or not the whole message was written
                            m_sendMessageBuffer = null;
                        }

                        switch (index)
                        {
                            case 0:
                                // completed the send, check whether the response was successful
                                result = m_success ? SocketHandlerResult.Succeeded : SocketHandlerResult.Failed;
                                if (m_progress != null && !m_success)
                                {
                                    // if the send was not successful (i.e. we have reported some progress),
                                    // revert it to be correct
                                    m_progress.Report(-m_dataSetBytesSent);
                                }

                                break;

                            case 1:
                                result = SocketHandlerResult.Failed;
                                if (m_progress != null)
                                {
                                    // if we disconnect while in the middle of a send operation (i.e. we have reported some progress),
                                    // revert it to be correct
                                    m_progress.Report(-m_dataSetBytesSent);
                                }

                                Log.Add(Severity.Information, s_logSource, "Socket disconnected from {0}", this.RemoteEndPoint);
                                break;

                            case 2:
                                result = SocketHandlerResult.TerminallyFailed;
                                break;

                            case 3:
                                var timeout = this.SocketTimeout.TotalSeconds.ToString(
                                    "F1",
                                    System.Globalization.CultureInfo.InvariantCulture);
                                Log.Add(Severity.Information, s_logSource, "Operation took longer than {0}s", timeout);
                                throw new TimeoutException("Operation took longer than " + timeout + "s");
                                
                            case 4:
                                cancellationToken.ThrowIfCancellationRequested();
                                break;

                            case 5:
                                onDeviceDisconnected();
                                break;

                            default:
                                throw new InvalidOperationException(); // we never get here - wait handle index out of range
                        }

                        return result;
                    });
        }

        #region ISocketNotifications Members

        void ISocketNotifications.OnConnect(object sender)
        {
            m_connected.Set();
        }

        void ISocketNotifications.OnConnectFailed(object sender, SocketException ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex));
            }

            if (ex.IsTerminalSocketError)
            {
                // the most common socket error returned, even when the remote node is entirely missing
                Log.Add(Severity.Information, s_logSource, "Terminal error connecting socket to {0} ({1})", this.RemoteEndPoint, ex.Message);
                m_connectionFailed.Set();
            }
            else
            {
                Log.Add(Severity.Information, s_logSource, "Socket error connecting socket to {0} ({1})", this.RemoteEndPoint, ex.Message);
                m_disconnected.Set();
            }
        }

        void ISocketNotifications.OnDisconnect(object sender)
        {
            if (m_disconnected != null)
            {
                m_disconnected.Set();
            }
        }

        void ISocketNotifications.OnTimeout(object sender)
        {
            if (this.SocketTimeout != Timeout.InfiniteTimeSpan)
            {
                m_timeout.Set();
            }
            else
            {
                throw new InvalidOperationException("This socket does not have a timeout");
            }
        }

        unsafe void ISocketNotifications.OnRead(object sender)
        {
            if (m_bytesRead < m_responseHeaderSize)
            {
                if (m_readBuffer == null)
                {
                    // first time, create the buffer
                    m_readBuffer = new byte[m_responseHeaderSize];
                    m_bytesRead = 0;
                }

                // we don't know how much data we require
                // so read into the header bytes first

                int bytes;
                fixed (byte* dataPtr = m_readBuffer)
                {
                    bytes = m_socket.Read(dataPtr, m_bytesRead, m_responseHeaderSize - m_bytesRead);
                }
                
                if (bytes > 0)
                {
                    m_bytesRead += bytes;
                    if (m_bytesRead == m_responseHeaderSize)
                    {
                        // read the data size from the header
                        // and extend the buffer to accomodate the additional data
                        byte[] newReadBuffer = null;
                        using (Stream ms = new MemoryStream(m_readBuffer, false))
                        {
                            var reader = new ByteStreamReader(ms, IsLittleEndian);
                            var size = GetResponseSizeFromHeader(reader);

                            // determine if there is any additional data
                            // if not, we are done, the response was only a header
                            if (size < m_bytesRead)
                            {
                                // the declared size cannot hold the header, discard the response
                                Log.Add(Severity.Warning, s_logSource, "Invalid response size {0} received from {1}", size, this.RemoteEndPoint);
                                m_bytesRead = 0;
                                m_terminalSocketError.Set();
                            }
                            else if (size == m_bytesRead)
                            {
                                ProcessReceivedMessage(m_readBuffer);
                                m_bytesRead = 0;
                            }
                            else
                            {
                                // create a new buffer and copy the header data
                                newReadBuffer = new byte[size];
                                Buffer.BlockCopy(m_readBuffer, 0, newReadBuffer, 0, m_bytesRead);
                            }
                        }

                        // reassign the read buffer after we are finished using it (to avoid dispose problems)
                        m_readBuffer = newReadBuffer;
                    }
                }
            }
            else
            {
                int bytes;
                fixed (byte* dataPtr = m_readBuffer)
                {
                    bytes = m_socket.Read(dataPtr, m_bytesRead, m_readBuffer.Length - m_bytesRead);
                }

                if (bytes > 0)
                {
                    m_bytesRead += bytes;
                    if (m_bytesRead == m_readBuffer.Length)
                    {
                        ProcessReceivedMessage(m_readBuffer);

                        m_readBuffer = null;
                        m_bytesRead = 0;
                    }
                }
            }
        }

        unsafe void ISocketNotifications.OnWrite(object sender)
        {
            lock (m_sendSyncLock)
            {
                if (m_sendMessageBuffer != null)
                {
                    var retryWrite = true;
                    do
                    {
                        var amount = m_sendMessageBuffer.Length - m_bytesSent;

                        // break the write into chunks of a limited size
                        amount = Math.Min(s_maxDataChunkBytes, amount);

                        var sent = 0;
                        fixed (byte* dataPtr = m_sendMessageBuffer)
                        {
                            try
                            {
                                sent = m_socket.Write(dataPtr, m_bytesSent, amount);
                            }
                            catch (SocketException ex)
                            {
                                // so much for asynchronous operations (synchronous exceptions only)
                                if (ex.IsTerminalSocketError)
                                {
                                    Log.Add(Severity.Warning, s_logSource, "Terminal socket error sending dataset to {0} ({1})", this.RemoteEndPoint, ex.Message);
                                    m_terminalSocketError.Set();
                                }
                                else
                                {
                                    Log.Add(Severity.Information, s_logSource, "Socket error sending dataset to {0} ({1})", this.RemoteEndPoint, ex.Message);
                                    m_disconnected.Set();
                                }

                                retryWrite = false;
                            }
                        }

                        if (sent > 0)
                        {
                            m_bytesSent += sent;
                            m_dataSetBytesSent = Math.Max(m_bytesSent - m_sendOverhead, 0);
                            if (m_progress != null)
                            {
                                m_progress.Report(Math.Min(sent, m_dataSetBytesSent));
                            }

                            if (m_bytesSent == m_sendMessageBuffer.Length)
                            {
                                // we are done, stop writing
                                retryWrite = false;
                                m_bytesSent = 0;
                                m_sendMessageBuffer = null;
                            }
                        }
                        else
                        {
                            // we are done, stop writing
                            retryWrite = false;
                        }
                    } while (retryWrite);
                }
            }
        }

        #endregion

        /// <summary>Waits for any of the supplied wait handles.</summary>
        /// <param name="waitHandles">The wait handles to wait for.</param>
        /// <returns>The index of the wait handle that was signalled.</returns>
        private static int WaitAny(params WaitHandle[] waitHandles)
        {
            return WaitHandle.WaitAny(waitHandles);
        }

        private void ProcessReceivedMessage(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data, false))
            {
                var reader = new ByteStreamReader(ms, IsLittleEndian);
                m_success = DecodeResponse(reader);
                m_responseReceived.Set();
            }
        }
    }
}
