using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Windows.Threading;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.Ethernet.DataSets.Messages;

namespace DordaVio.Toolset.Ethernet.DataSets
{
	/// <summary>
	/// Handles a socket that reads and writes DataSet messages.
	/// </summary>
    public class DataSetSocketHandler : DispatcherObject, IDataSetSocketHandler, ISocketNotifications, IDisposable
    {
        #region Constants
        private const string               s_logSource = "DataSetSocketHandler";
        private const int                  s_maxDataChunkBytes = 0x4000;
        private const int                  s_messageHeaderLength = 36;
        #endregion

        #region Fields
        private readonly Dispatcher        m_dispatcher;
        private readonly object            m_sendSyncLock = new object();
        private readonly bool              m_isLittleEndian;
        #endregion

        #region Fields (and associated Properties and Events)
        private Socket                     m_socket;            // The underlying socket used for sending or receiving messages
        private byte[]                     m_readBuffer;        // Buffer for message being read
        private int                        m_bytesRead;         // Number of bytes read into the message buffer
        private byte[]                     m_sendMessageBuffer; // Buffer for message being sent
        private int                        m_bytesSent;         // Number of bytes sent from the buffer
        private int                        m_dataSetBytesSent;  // Number of bytes of DataSet data sent
        private int                        m_overheadBytesInMessage; // Total number of bytes of overhead in the message, if it has a dataset
        #endregion

		/// <summary>
		/// Creates a new <see cref="DataSetSocketHandler"/>.
		/// </summary>
		/// <param name="isLittleEndian">True if word and long values are stored in little-endian format</param>
        public DataSetSocketHandler(bool isLittleEndian)
        {
            m_dispatcher = Dispatcher.CurrentDispatcher;
            m_isLittleEndian = isLittleEndian;
        }

        #region Cleanup
		/// <summary>
		/// Releases resources consumed by the object.
		/// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

		/// <summary>
		/// Releases resources consumed by the object.
		/// </summary>
		/// <param name="disposing">True if invoked from Dispose(), false if invoked from finiaizer</param>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing && m_socket != null)
            {
                m_socket.Dispose();
                m_socket = null;
            }
        }
        #endregion

		#region IDataSetSocket implementation
		/// <summary>
		/// Gets the local endpoint of the socket
		/// </summary>
		public IPEndPoint EndPoint
		{
			get;
			private set;
		}

		/// <summary>
		/// Initiates a connection to the specified <see cref="IPEndPoint"/>.
		/// </summary>
		/// <param name="remoteEndpoint">The endpoint to connect to</param>
		public void Start(IPEndPoint remoteEndpoint)
		{
			Dispatcher.VerifyAccess();
			if (remoteEndpoint == null)
			{
				throw new ArgumentNullException("remoteEndpoint");
			}

			EndPoint = remoteEndpoint;
			m_socket = new DordaVio.Sockets.Socket(this, -1);
			m_socket.Connect(remoteEndpoint, IPAddress.Any);
		}

		/// <summary>
		/// Accepts an incoming connection on the specified <see cref="ListeningSocket"/>
		/// </summary>
		/// <param name="socket">The socket to accept.</param>
		public void Start(ListeningSocket socket)
		{
			Dispatcher.VerifyAccess();
			if (socket == null)
			{
				throw new ArgumentNullException("socket");
			}

			m_socket = socket.Accept(this, -1);
			EndPoint = m_socket.LocalEndPoint;
		}

		/// <summary>
		/// Sends a DataSet message.
		/// </summary>
		/// <param name="message">The message to send</param>
		public void SendMessage(DataSetMessage message)
		{
			if (message == null)
			{
				throw new ArgumentNullException("message");
			}

            lock (m_sendSyncLock)
            {
                if (m_sendMessageBuffer != null)
                {
                    throw new InvalidOperationException("A message is still being sent.");
                }

                using (MemoryStream stream = new MemoryStream())
                {
                    ByteWriter writer = new ByteWriter(stream, m_isLittleEndian);
                    message.Serialize(writer);
                    m_sendMessageBuffer = stream.ToArray();
                }

                m_bytesSent = 0;
                m_dataSetBytesSent = 0;
                m_overheadBytesInMessage = m_sendMessageBuffer.Length;
                StoreDataSetMessage store = message as StoreDataSetMessage;
                if (store != null)
                {
                    // If there is a dataset in the message, only report the overhead portion
                    m_overheadBytesInMessage -= store.GetData().Length;
                }

                m_socket.StartWriting();
            }
        }

		/// <summary>
		/// Invoked when the socket owned by this handler is connected successfully.
		/// </summary>
		void ISocketNotifications.OnConnect(object sender)
		{
			Dispatcher.BeginInvoke(new Action<EventArgs>(OnSocketConnected), EventArgs.Empty);
		}

		/// <summary>
		/// Invoked when a connection attempt fails because of a network issue.
		/// </summary>
		void ISocketNotifications.OnConnectFailed(object sender, SocketException ex)
		{
			if (ex == null)
			{
				throw new ArgumentNullException("ex");
			}

			if (ex.IsTerminalSocketError)
			{
				Log.Add(Severity.Error, s_logSource, "Terminal error connecting socket to {0} ({1})", EndPoint, ex.Message);
				Dispatcher.BeginInvoke(new Action<EventArgs>(OnSocketConnectFailed), EventArgs.Empty);
			}
			else
			{
				Log.Add(Severity.Error, s_logSource, "Socket error connecting socket to {0} ({1})", EndPoint, ex.Message);
				Dispatcher.BeginInvoke(new Action<EventArgs>(OnSocketDisconnected), EventArgs.Empty);
			}
		}

		/// <summary>
		/// Invoked when the socket owned by this handler is disconnected by the remote side.
		/// </summary>
		void ISocketNotifications.OnDisconnect(object sender)
		{
			Dispatcher.BeginInvoke(new Action<EventArgs>(OnSocketDisconnected), EventArgs.Empty);
		}

		/// <summary>
		/// Invoked when the socket publishes a timeout notification.
		/// </summary>
		void ISocketNotifications.OnTimeout(object sender)
		{
			throw new InvalidOperationException("This socket does not have a timeout");
		}

		/// <summary>
		/// Invoked when there is data to be read from the socket.
		/// </summary>
		unsafe void ISocketNotifications.OnRead(object sender)
		{
            if (m_bytesRead < s_messageHeaderLength)
            {
                // Still need to receive the full message header
                if (m_readBuffer == null)
                {
                    // Allocate buffer for smallest message
                    m_readBuffer = new byte[s_messageHeaderLength];
                    m_bytesRead = 0;
                }

                // Read directly into message buffer
                Int32 bytesJustRead;
                fixed (byte* pBuffer = m_readBuffer)
                {
                    bytesJustRead = m_socket.Read(pBuffer,
                                                    m_bytesRead,
                                                    s_messageHeaderLength - m_bytesRead);
                }

                if (bytesJustRead > 0)
                {
                    // Some bytes read
                    m_bytesRead += bytesJustRead;

                    if (m_bytesRead == s_messageHeaderLength)
                    {
                        // If the header is all that was required then we are done, otherwise adjust the buffer
                        UInt32 bodyLength = DataSetMessage.GetBodyLengthBytes(m_readBuffer, m_isLittleEndian);
                        if (bodyLength > (UInt32)(Int32.MaxValue - s_messageHeaderLength))
                        {
                            // The declared body length cannot be held in a single message buffer
                            Log.Add(Severity.Error,
                                        s_logSource,
                                        "Invalid message body length {0} received from {1}", bodyLength, EndPoint);
                            m_readBuffer = null;
                            m_bytesRead = 0;
                            Dispatcher.BeginInvoke(new Action<EventArgs>(OnSocketDisconnected),
                                                            EventArgs.Empty);
                            return;
                        }

                        UInt32 messageLength = bodyLength + s_messageHeaderLength;

                        if (messageLength == m_bytesRead)
                        {
                            // Message is complete
                            m_dispatcher.BeginInvoke(new Action<byte[]>(ProcessReceivedMessage),
                                                            m_readBuffer);
                            m_readBuffer = null;
                            m_bytesRead = 0;
                        }
                        else
                        {
                            // Expand the buffer to handle message and new body
                            Byte[] oldBuffer = m_readBuffer;
                            m_readBuffer = new byte[messageLength];
                            Buffer.BlockCopy(oldBuffer,
                                                0,
                                                m_readBuffer,
                                                0,
                                                s_messageHeaderLength);
                        }
                    }
                }
            }
            else
            {
                // Header is read, now just need to read all the body
                Int32 bytesJustRead = ReadFromSocket(m_readBuffer,
                                                        m_readBuffer.Length - m_bytesRead);

                if (bytesJustRead > 0)
                {
                    // Some bytes read
                    m_bytesRead += bytesJustRead;

                    if (m_bytesRead == m_readBuffer.Length)
                    {
                        m_dispatcher.BeginInvoke(new Action<byte[]>(ProcessReceivedMessage),
                                                        m_readBuffer);
                        m_readBuffer = null;
                        m_bytesRead = 0;
                    }
                }
            }
		}

		/// <summary>
		/// Performs a raw read of the socket for testing purposes.
		/// </summary>
		/// <param name="messageBuffer">Buffer for received data</param>
		/// <param name="bytesToRead">Number of bytes of data to read</param>
		/// <returns>Number of bytes actually read.</returns>
		protected virtual unsafe Int32 ReadFromSocket(Byte[] messageBuffer, Int32 bytesToRead)
		{
			Int32 bytesJustRead;
			fixed (byte* pBuffer = messageBuffer)
			{
				bytesJustRead = m_socket.Read(pBuffer,
												m_bytesRead,
												bytesToRead);
			}

			return bytesJustRead;
		}

		/// <summary>
		/// Invoked when the socket publishes a write notification.
		/// </summary>
		void ISocketNotifications.OnWrite(object sender)
		{
            lock (m_sendSyncLock)
            {
                if (m_sendMessageBuffer != null)
                {
                    Boolean keepSending = true;
                    do
                    {
                        // Work out how much remaining data there is to send
                        Int32 bytesRemaining = m_sendMessageBuffer.Length - m_bytesSent;

                        // But don't go beyond the edge of the 'chunk'
                        Int32 bytesJustSent = Math.Min(s_maxDataChunkBytes, bytesRemaining);

                        Int32 bytesWritten = 0;
                        try
                        {
                            // Write to the socket
                            bytesWritten = WriteToSocket(m_sendMessageBuffer, bytesJustSent);
                        }
                        catch (SocketException e)
                        {
                            Log.Add(Severity.Error,
                                        s_logSource,
                                        "Socket error sending dataset to {0} ({1})", EndPoint, e.Message);
                            Dispatcher.BeginInvoke(new Action<EventArgs>(OnSocketDisconnected),
                                                            EventArgs.Empty);
                            keepSending = false;
                        }

                        if (bytesWritten > 0)
                        {
                            // Some bytes where actually written
                            m_bytesSent += bytesWritten;
                            m_dataSetBytesSent = Math.Max(m_bytesSent - m_overheadBytesInMessage, 0);

                            // Update progress
                            m_dispatcher.BeginInvoke(new Action<DataSetBytesSentEventArgs>(OnDataSetBytesSent),
                                                            new DataSetBytesSentEventArgs(Math.Min(bytesWritten,
                                                                                                    m_dataSetBytesSent)));

                            // Check for end condition
                            if (m_bytesSent == m_sendMessageBuffer.Length)
                            {
                                keepSending = false;
                                m_bytesSent = 0;
                                m_overheadBytesInMessage = 0;
                                m_sendMessageBuffer = null;
                                OnMessageSent();
                            }
                        }
                        else
                        {
                            // Socket buffer is full, wait for it to empty
                            keepSending = false;
                        }
                    } while (keepSending);
                }
            }
		}

		/// <summary>
		/// Invoked when a message is completely sent.
		/// </summary>
		protected virtual void OnMessageSent()
		{
		}

		/// <summary>
		/// Performs a raw write to the socket for testing purposes.
		/// </summary>
		/// <param name="buffer">Buffer containing message and dataset data to be sent</param>
		/// <param name="bytesToSend">Number of bytes to sent</param>
		/// <returns>Number of bytes actually sent</returns>
		protected virtual unsafe Int32 WriteToSocket(Byte[] buffer, Int32 bytesToSend)
		{
			Int32 bytesWritten;
			fixed (byte* pBuffer = buffer)
			{
				bytesWritten = m_socket.Write(pBuffer,
                                				m_bytesSent,
                                				bytesToSend);
			}

			return bytesWritten;
		}

		/// <summary>
		/// Gets the synchronization lock used for sends.
		/// </summary>
		/// <remarks>
		/// Deriving classes should use this lock when manipulating the send queue.
		/// </remarks>
		protected Object SendSyncLock
		{
			get
			{
				return m_sendSyncLock;
			}
		}
        #endregion

		#region Events
		/// <summary>
		/// Event raised when the socket is connected and DataSet sending and receiving can occur.
		/// </summary>
		public event EventHandler SocketConnected;

		/// <summary>
		/// Event raised when the socket connection attempt fails
		/// </summary>
		public event EventHandler SocketConnectFailed;

		/// <summary>
		/// Event raised when the socket is disconnected.
		/// </summary>
		public event EventHandler SocketDisconnected;
		#endregion

		#region Event firers
		private void OnSocketConnected(EventArgs args)
		{
			Dispatcher.VerifyAccess();
            if (SocketConnected != null)
            {
                SocketConnected(this, args);
            }
		}

		private void OnSocketConnectFailed(EventArgs args)
		{
			Dispatcher.VerifyAccess();
            if (SocketConnectFailed != null)
            {
                SocketConnectFailed(this, args);
            }
		}

		/// <summary>
		/// Raises the <see cref="SocketDisconnected"/> event.
		/// </summary>
		/// <param name="args">Event parameters</param>
		protected void OnSocketDisconnected(EventArgs args)
		{
			Dispatcher.VerifyAccess();
            if (SocketDisconnected != null)
            {
                SocketDisconnected(this, args);
            }
		}
		#endregion

		#region Events and messages raised to users of this class
		/// <summary>
		/// Event raised when a DataSet message has been received.
		/// </summary>
		public event EventHandler<DataSetMessageReceivedEventArgs> MessageReceived;

		private void OnMessageReceived(DataSetMessageReceivedEventArgs args)
		{
			Dispatcher.VerifyAccess();
            if (MessageReceived != null)
            {
                MessageReceived(this, args);
            }
		}

		private void ProcessReceivedMessage(Byte[] data)
		{
			Dispatcher.VerifyAccess();
			using (MemoryStream stream = new MemoryStream(data, false))
			{
				ByteReader reader = new ByteReader(stream, m_isLittleEndian);
				DataSetMessage newMessage = DataSetMessageFactory.FromStream(reader);
				DataSetMessageReceivedEventArgs args = new DataSetMessageReceivedEventArgs(newMessage);
				OnMessageReceived(args);
			}
		}

		/// <summary>
		/// Event raised as a dataset message is sent
		/// </summary>
		public event EventHandler<DataSetBytesSentEventArgs> DataSetBytesSent;

		private void OnDataSetBytesSent(DataSetBytesSentEventArgs args)
		{
            if (DataSetBytesSent != null)
            {
                DataSetBytesSent(this, args);
            }
		}
		#endregion
	}
}
