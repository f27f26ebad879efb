using DordaVio.Diagnostics;
using DordaVio.Sockets;
using System;
using System.Globalization;
using System.Net;
using System.Threading;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// An instance of this class will control incomingBuffer and outgoing socket connections.
    /// Not all the sockets are used all the time - listening sockets are always used, accepted and
    /// connected sockets are used only when the application is available at the other end.
    /// </summary>
    public sealed class TcpConnection : IDisposable, ISocketNotifications
    {
        #region Variables
        ITcpConnectionHandler m_handler;
        readonly ITcpConnectionCallback m_callback;
        readonly string m_logSource;      // source name to use when adding log entries
        readonly int m_timeoutMilliseconds;
        Socket m_socket;
        /// <summary>
        /// This is an int rather than a bool so that the Interlocked methods can be used on it.
        /// </summary>
        int m_isShuttingDown;           // used to manage thread-references when terminating
        const int s_false = 0;
        const int s_true = 1;
        
        // For outgoing messages
        byte[] m_outgoingBuffer;
        int m_outgoingBufferSize;
        int m_outgoingBufferBytesSent;

        // For incomingBuffer messages
        readonly int m_minimumIncomingBufferSize;
        byte[] m_incomingBuffer;
        int m_incomingBufferSize;
        int m_incomingBufferBytesRead;

        bool m_reportConnectionStatus;
        #endregion Variables

        #region Initialisation and termination
        /// <summary>
        /// Create a new instance of this class.
        /// </summary>
        /// <param name="handler">Application part that will process incomingBuffer data and provide outgoing data</param>
        /// <param name="callback">Object that will receive connect/disconnect callbacks</param>
        /// <param name="logSource">Source to add to log entries</param>
        /// <param name="timeoutMilliseconds">Timeout for network operations</param>
        /// <param name="minimumIncomingBufferSize">Minimum inbound buffer size; must be greater than zero</param>
        /// <param name="isFirstConnectionAttempt">Whether connection status changes are reported in the log</param>
        public TcpConnection(ITcpConnectionHandler handler, ITcpConnectionCallback callback, string logSource,
            int timeoutMilliseconds, int minimumIncomingBufferSize, bool isFirstConnectionAttempt)
        {
            if (handler == null) { throw new ArgumentNullException("handler"); }
            if (callback == null) { throw new ArgumentNullException("callback"); }
            if (string.IsNullOrEmpty(logSource)) { throw new ArgumentNullException("logSource"); }
            // At least one byte is required, because OnRead pins m_incomingBuffer[0], which would
            // throw on an empty array.
            if (minimumIncomingBufferSize < 1) { throw new ArgumentOutOfRangeException("minimumIncomingBufferSize", "Minimum buffer size must be greater than zero"); }

            m_handler = handler;
            m_callback = callback;
            m_logSource = logSource;
            m_timeoutMilliseconds = timeoutMilliseconds;
            m_minimumIncomingBufferSize = minimumIncomingBufferSize;
            m_incomingBuffer = new byte[m_minimumIncomingBufferSize];
            m_incomingBufferSize = m_minimumIncomingBufferSize;
            m_reportConnectionStatus = isFirstConnectionAttempt;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Inform the async callbacks that this class is being shutdown - all callbacks will result in an error
                //
                Interlocked.Exchange(ref m_isShuttingDown, s_true);

                if (m_reportConnectionStatus)
                {
                    AddLogEntry(Severity.Debug, "Shutting down");
                }
                
                // Now kill off the internal sockets, so that all currently running callbacks return with an error
                //
                if (m_socket != null)
                {
                    // The flag is set before the socket is disposed, so callbacks raised by the
                    // disposal see shutdown and do nothing.
                    m_socket.Dispose();
                    m_socket = null;
                }

                // The callback is raised here on every dispose, whether or not a connection
                // existed, because OnDisconnect is suppressed once shutdown starts.
                m_callback.OnSocketDisconnected();
            }
        }
        #endregion Initialisation and termination

        #region Methods
        public void Connect(IPEndPoint server)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            if (m_reportConnectionStatus)
            {
                AddLogEntry(Severity.Debug, "Connecting");
            }

            // Connection success or failure can arrive later through OnConnect or OnConnectFailed.
            m_socket = new Socket(this, m_timeoutMilliseconds, m_logSource);

            try
            {
                m_socket.Connect(server, IPAddress.Any);
            }
            catch (SocketException e)
            {
                AddLogEntry(Severity.Information, "Failed to connect ({0})", e.Message);
                // A synchronous failure takes the same callback path as an asynchronous one.
                m_callback.OnSocketConnectFailed();
            }
        }

        public void Accept(ListeningSocket listeningSocket)
        {
            if (listeningSocket == null) { throw new ArgumentNullException(nameof(listeningSocket)); }

            if (m_reportConnectionStatus)
            {
                AddLogEntry(Severity.Debug, "Accepting");
                // "Accepting" is logged once per wait. Reporting resumes after a successful
                // accept.
                m_reportConnectionStatus = false;
            }

            try
            {
				m_socket = listeningSocket.Accept(this, m_timeoutMilliseconds, m_logSource);
                m_callback.OnSocketConnected();

                // We want to report connection notifications again in case this close is spurious
                m_reportConnectionStatus = true;
            }
            catch (SocketException e)
            {
                AddLogEntry(Severity.Information, "Failed to accept ({0})", e.Message);
                m_callback.OnSocketConnectFailed();
            }
        }

		public void StartWriting()
		{
			// This requires a prior successful Connect or Accept; m_socket is null before that.
			m_socket.StartWriting();
		}

        public void SetHandler(ITcpConnectionHandler handler)
        {
            m_handler = handler;
        }

        public void AddLogEntry(Severity severity, string logText, params object[] parameters)
        {
            Log.Add(severity, m_logSource, logText, parameters);
        }

        public void ResizeIncomingBuffer(int bufferSize)
        {
            if (bufferSize < m_minimumIncomingBufferSize)
            {
                var message = string.Format(CultureInfo.InvariantCulture, "Value must be greater than or equal to {0}", m_minimumIncomingBufferSize);
                throw new ArgumentOutOfRangeException("bufferSize", message);
            }

            // The array only ever grows, and bytes already read are kept. With a minimum of 64,
            // resizing to 256 reallocates; a later resize to 128 keeps the 256-byte array and
            // limits reads to 128.
            if (bufferSize > m_incomingBuffer.Length)
            {
                // Create a larger incomingBuffer
                var newIncomingBuffer = new byte[bufferSize];
                // Copy in the old bufferBytes
                Buffer.BlockCopy(m_incomingBuffer, 0, newIncomingBuffer, 0, m_incomingBufferBytesRead);
                m_incomingBuffer = newIncomingBuffer;
            }

            // This is the logical limit for reads, which may be smaller than the array.
            m_incomingBufferSize = bufferSize;
        }

        public void ResetIncomingBuffer()
        {
            // The array keeps its capacity; only the logical size and the read count return to
            // their starting values.
            m_incomingBufferSize = m_minimumIncomingBufferSize;
            m_incomingBufferBytesRead = 0;
        }
        #endregion Methods

		#region ISocketNotifications Members

		void ISocketNotifications.OnConnect(object sender)
		{
			// Comparing 0 with 0 writes 0 only when the value is already 0, so this is an atomic
			// read of the shutdown flag.
			if (Interlocked.CompareExchange(ref m_isShuttingDown, s_false, s_false) == s_false)
			{
                // For future connection failures, report the status again because this state
                // could be different to the one we have now.
                m_reportConnectionStatus = true;

				AddLogEntry(Severity.Debug, "Connected");
				m_callback.OnSocketConnected();
			}
		}

		void ISocketNotifications.OnConnectFailed(object sender, SocketException exception)
		{
			if (Interlocked.CompareExchange(ref m_isShuttingDown, s_false, s_false) == s_false)
			{
                // A failure is logged only once until a later connect succeeds, while the callback
                // is still raised on every failure.
                if (m_reportConnectionStatus)
                {
                    AddLogEntry(Severity.Debug, "Connect failed");

                    // Don't show connection failed messages again - we don't want the logs to be spammed.
                    m_reportConnectionStatus = false;
                }

				m_callback.OnSocketConnectFailed();
			}
		}

		void ISocketNotifications.OnDisconnect(object sender)
		{
			// Ignore disconnects while shutting down
			if (Interlocked.CompareExchange(ref m_isShuttingDown, s_false, s_false) == s_false)
			{
				AddLogEntry(Severity.Debug, "Disconnected");
				m_callback.OnSocketDisconnected();
			}
		}

		void ISocketNotifications.OnRead(object sender)
		{
			var listeningSocket = sender as Socket;
			if (listeningSocket != null)
			{
				bool readComplete = false;

				while (!readComplete && Interlocked.CompareExchange(ref m_isShuttingDown, s_false, s_false) == s_false)
				{
					// Reads fill only the space between the bytes already held and the current
					// logical size.
					int bytesAvailable = m_incomingBufferSize - m_incomingBufferBytesRead;

					unsafe
					{
						// The buffer is pinned again on every pass, so an array replaced by
						// ResizeIncomingBuffer during the handler call is the one read into next.
						fixed (byte* bytes = &m_incomingBuffer[0])
						{
							int bytesRead = listeningSocket.Read(bytes, m_incomingBufferBytesRead, bytesAvailable);
							if (bytesRead > 0)
							{
								m_incomingBufferBytesRead += bytesRead;
								// The handler sees the buffer contents up to this count and
								// returns true once it has taken a packet; otherwise the bytes are
								// kept for the next read.
								if (m_handler.OnReadData(m_incomingBuffer, m_incomingBufferBytesRead, m_incomingBufferSize))
								{
									// any packet has been extracted from the incomingBuffer; reset the incomingBuffer and go again
									ResetIncomingBuffer();
								}
							}
							else
							{
								// A read of zero or fewer bytes ends this notification; more data
								// comes with the next OnRead.
								readComplete = true;
							}
						}
					}
				}
			}
		}

		void ISocketNotifications.OnWrite(object sender)
		{
			var socket = (Socket)sender;
			
			while (Interlocked.CompareExchange(ref m_isShuttingDown, s_false, s_false) == s_false)
			{
				// Any unsent bytes from an earlier call are sent before new data is requested.
				if (m_outgoingBufferBytesSent < m_outgoingBufferSize)
				{
					unsafe
					{
						fixed (byte* buffer = &m_outgoingBuffer[0])
						{
							int bytesLeft = m_outgoingBufferSize - m_outgoingBufferBytesSent;
							int bytesSent = socket.Write(buffer, m_outgoingBufferBytesSent, bytesLeft);
							// A result of zero or less leaves the remaining bytes in place, and the
							// next OnWrite resumes from m_outgoingBufferBytesSent.
							if (bytesSent > 0)
							{
								m_outgoingBufferBytesSent += bytesSent;
								continue;
							}
						}
					}

					// Socket not ready to send, or send failed for some other reason.
					break;
				}

				// Get the data from the application
				m_outgoingBuffer = m_handler.GetData(); // null if there is nothing to send
				// A null or empty buffer from the handler means there is nothing to send.
				m_outgoingBufferSize = (m_outgoingBuffer != null) ? m_outgoingBuffer.Length : 0;
				m_outgoingBufferBytesSent = 0;

				// Writing stops when the handler has nothing more to send.
				if (m_outgoingBufferSize == m_outgoingBufferBytesSent)
				{
					break;
				}
			}
		}

		void ISocketNotifications.OnTimeout(object sender)
		{
			m_callback.OnSocketTimeout();
		}

		#endregion
    }
}
