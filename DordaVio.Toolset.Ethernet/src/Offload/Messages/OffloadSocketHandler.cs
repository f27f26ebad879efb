using System;
using System.IO;
using System.Net;
using Qualefen.Chp.Communication.Offload.Messages;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;


namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
	/// <summary>
	/// A handler for sockets to offload devices, which handles serialization and deserialization of messages.
	/// </summary>
	public sealed class OffloadSocketHandler : ISocketNotifications, IDisposable
	{
		#region Public API

		/// <summary>
		/// Initialize a new instance of <see cref="OffloadSocketHandler"/>.
		/// </summary>
		/// <param name="isLittleEndian">
		/// True if the device is little endian, false if the device is big endian.
		/// </param>
		public OffloadSocketHandler(bool isLittleEndian)
		{
			// The byte order is fixed for the lifetime of the handler and is used for every header
			// and message read or written.
			m_isLittleEndian = isLittleEndian;
		}


		/// <summary>
		/// Dispose of resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Raised when a message is received.
		/// </summary>
		public event EventHandler<MessageReceivedEventArgs> MessageReceived
		{
			add
			{
				lock (m_syncLockEvent)
				{
					m_messageReceivedHandler += value;
				}
			}
			remove
			{
				lock (m_syncLockEvent)
				{
					m_messageReceivedHandler -= value;
				}
			}
		}


		/// <summary>
		/// Raised when a connection is successful.
		/// </summary>
		public event EventHandler Connected
		{
			add
			{
				lock (m_syncLockEvent)
				{
					m_connectedHandler += value;
				}
			}
			remove
			{
				lock (m_syncLockEvent)
				{
					m_connectedHandler -= value;
				}
			}
		}


		/// <summary>
		/// Raised when a connection fails, if this happens then so should a disconnected event.
		/// </summary>
		public event EventHandler ConnectFailed
		{
			add
			{
				lock (m_syncLockEvent)
				{
					m_connectFailedHandler += value;
				}
			}
			remove
			{
				lock (m_syncLockEvent)
				{
					m_connectFailedHandler -= value;
				}
			}
		}


		/// <summary>
		/// Raised when the socket is disconnected.
		/// </summary>
		public event EventHandler Disconnected
		{
			add
			{
				lock (m_syncLockEvent)
				{
					m_disconnectedHandler += value;
				}
			}
			remove
			{
				lock (m_syncLockEvent)
				{
					m_disconnectedHandler -= value;
				}
			}
		}


		/// <summary>
		/// Gets or sets the file progress.
		/// </summary>
		/// <value>
		/// The file progress.
		/// </value>
		public int FileProgress
		{
			get
			{
				return m_fileProgress;
			}
			set
			{
				if(value != m_fileProgress)
				{
					m_fileProgress = value;
					OnFileProgressChanged();
				}
			}
		}


		private void OnFileProgressChanged()
		{
			// The delegate is copied under the lock and invoked outside it. This prevents a
			// deadlock if a subscriber adds or removes handlers from inside the callback.
			EventHandler fileProgressHandler = null;
			lock(m_syncLockEvent)
			{
				fileProgressHandler = m_fileProgressChangedHandler;
			}
			if(fileProgressHandler != null)
			{
				fileProgressHandler(this, EventArgs.Empty);
			}
		}


		/// <summary>
		/// Raised when the file progress changes.
		/// </summary>
		public event EventHandler FileProgressChanged
		{
			add
			{
				lock (m_syncLockEvent)
				{
					m_fileProgressChangedHandler += value;
				}
			}
			remove
			{
				lock (m_syncLockEvent)
				{
					m_fileProgressChangedHandler -= value;
				}
			}
		}

		#endregion Public API

		# region Socket Handler

		/// <summary>
		/// This method is called when a socket accepts a connection.
		/// </summary>
		/// <param name="socket">
		/// The listening socket.
		/// </param>
		public void Accept(ListeningSocket socket)
		{
			if (socket == null)
			{
				throw new ArgumentNullException("socket");
			}

			// A handler created for an accepted connection never sets m_connectionStart or
			// m_remoteEndPoint.
			m_socket = socket.Accept(this);
		}


		/// <summary>
		/// Connects to the device.
		/// </summary>
		/// <param name="remoteEndpoint">
		/// The remote endpoint.
		/// </param>
		public void Connect(IPEndPoint remoteEndpoint)
		{
			lock (m_syncLockSocket)
			{
				// Fields are reset under the socket lock so that OnConnectFailed sees a consistent
				// retry state. Connect itself is called outside the lock, and the failure callback
				// may take that lock.
				m_socket = new Socket(this);
				m_remoteEndPoint = remoteEndpoint;
				m_disconnectSocket = false;
				m_connectionStart = DateTime.UtcNow;
			}
			m_socket.Connect(remoteEndpoint, IPAddress.Any);
		}


		/// <summary>
		/// Sends a message to the device.
		/// </summary>
		/// <param name="message">
		/// The message to send to the device.
		/// </param>
		public void SendMessage(OffloadMessage message)
		{
			if (message == null)
			{
				throw new ArgumentNullException("message");
			}

			// The outgoing queue doubles as the lock object, so enqueuing here and dequeuing in
			// OnWrite are serialised with each other.
			lock (m_outgoingData)
			{
				// If there is no socket, the message is silently dropped.
				if (m_socket != null)
				{
					using (MemoryStream memStream = new MemoryStream())
					{
						ByteWriter writer = new ByteWriter(memStream, m_isLittleEndian);
						message.Serialize(writer);
						// Each message is serialised into its own array and queued whole, so
						// OnWrite can send it across several partial writes.
						byte[] data = memStream.ToArray();
						m_outgoingData.Enqueue(data);
						m_socket.StartWriting();
					}

					m_lastOutgoingMessage = message;
				}
			}
		}


		/// <summary>
		/// Called when the socket connects either through initial connect or accept connect.
		/// </summary>
		/// <param name="sender">
		/// The reference to ISocketNotifications.
		/// </param>
		void ISocketNotifications.OnConnect(object sender)
		{
			try
			{
				OnConnected(EventArgs.Empty);
			}
			catch (Exception e)
			{
				Log.Add(s_source, e);
				throw;
			}
		}

		
		/// <summary>
		/// Called when the socket fails to connect.
		/// </summary>
		/// <param name="sender">
		/// The reference to ISocketNotifications.
		/// </param>
		/// <param name="exception">
		/// The exception thrown.
		/// </param>
		void ISocketNotifications.OnConnectFailed(object sender, SocketException exception)
		{
			if(exception != null)
			{
				Log.Add(Severity.Information, s_source, "ISocketNotifications.OnConnectFailed called. Exception message: {0}.", exception.Message);
			}
			else
			{
				Log.Add(Severity.Information, s_source, "ISocketNotifications.OnConnectFailed called. No further information - exception was null");
			}

			lock (m_syncLockSocket)
			{
				if (!m_disconnectSocket)
				{
					// Within 10 seconds of Connect, a failure is retried on a fresh socket, which
					// allows for a device that is rebooting. After that, ConnectFailed is raised.
					// No retry and no event happen once a disconnect has been flagged.
					if (m_connectionStart + s_connectionTimeOut > DateTime.UtcNow)
					{
						// We have to recreate the socket - there is no way to retry a connect, any issues will results in a
						// recursive stack dump in the socket close code.
						m_socket.Dispose();
						m_socket = new Socket(this);
						m_socket.Connect(m_remoteEndPoint, IPAddress.Any);
					}
					else
					{
						OnConnectFailed(EventArgs.Empty);
					}
				}
			}
		}


		/// <summary>
		/// Called when the socket disconnects.
		/// </summary>
		/// <param name="sender">
		/// The reference to ISocketNotifications.
		/// </param>
		void ISocketNotifications.OnDisconnect(object sender)
		{
			try
			{
				lock (m_syncLockSocket)
				{
					m_disconnectSocket = true;
				}
				OnDisconnected(EventArgs.Empty);
			}
			catch (Exception e)
			{
				Log.Add(s_source, e);
				throw;
			}
		}


		/// <summary>
		/// Called when there is data available to be read.
		/// </summary>
		/// <param name="sender">
		/// The reference to ISocketNotifications.
		/// </param>
		void ISocketNotifications.OnRead(object sender)
		{
			try
			{
				bool exitLoop = false;
				while (!exitLoop)
				{
					// Reading is a state machine across calls. The header is gathered first,
					// possibly over several reads, and then the body, so a partial read resumes
					// where it left off.
					if (m_incomingHeaderBytesRead < m_incomingHeaderBuffer.Length)
					{
						int bytesLeft = m_incomingHeaderBuffer.Length - m_incomingHeaderBytesRead;

						// Read the message header
						unsafe
						{
							fixed (byte* buffer = &m_incomingHeaderBuffer[0])
							{
								int bytesRead = m_socket.Read(buffer, m_incomingHeaderBytesRead, bytesLeft);
								// A read of zero or fewer bytes on the header ends this pass,
								// leaving the partial state in place for the next OnRead.
								if (bytesRead > 0)
								{
									if (m_incomingHeaderBytesRead == 0)
									{
										// Just started reading real data again, flag progress
										FileProgress = 0;
									}
									m_incomingHeaderBytesRead += bytesRead;

									// Check to see if we've got the whole header
									if (m_incomingHeaderBytesRead == m_incomingHeaderBuffer.Length)
									{
										m_incomingDataBytesRead = 0;
										using (MemoryStream memStream = new MemoryStream(m_incomingHeaderBuffer))
										{
											ByteReader reader = new ByteReader(memStream, m_isLittleEndian);
											MessageHeader header = new MessageHeader();
											header.Deserialize(reader);
											// OverallMessageLength counts the header as well, so
											// the body length is this value minus the header size.
											// A length smaller than the header is rejected.
											m_incomingDataSize = (int)header.OverallMessageLength;
											if (header.OverallMessageLength > int.MaxValue || m_incomingDataSize < m_incomingHeaderBuffer.Length)
											{
												throw new InvalidDataException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
													"Invalid message length {0}", header.OverallMessageLength));
											}
										}
									}
								}
								else
								{
									exitLoop = true;
								}
							}
						}
					}

					// Check to see if we've got a header to parse, and if so read the rest of the message
					if (m_incomingHeaderBytesRead == m_incomingHeaderBuffer.Length)
					{
						// Example: with a 1000-byte overall length and a 16-byte header, 984 body
						// bytes are expected.
						int bytesLeft = m_incomingDataSize - m_incomingHeaderBuffer.Length - m_incomingDataBytesRead;
						if (bytesLeft > 0)
						{
							// The buffer doubles in size when it fills, up to the overall message
							// size, and the bytes already read are kept. It is never made smaller
							// between messages.
							if (m_incomingDataBytesRead >= m_incomingDataBuffer.Length)
							{
								// The buffer is full, so create a bigger buffer (growing as data arrives, up to the message size) and
								// fill it with the data received so far.
								int newSize = (int)Math.Min((long)m_incomingDataBuffer.Length * 2, m_incomingDataSize);
								byte[] newBuffer = new byte[newSize];
								System.Buffer.BlockCopy(m_incomingDataBuffer, 0, newBuffer, 0, m_incomingDataBytesRead);
								m_incomingDataBuffer = newBuffer;
							}

							int bytesToRead = Math.Min(bytesLeft, m_incomingDataBuffer.Length - m_incomingDataBytesRead);

							unsafe
							{
								fixed (byte* buffer = &m_incomingDataBuffer[0])
								{
									int bytesRead = m_socket.Read(buffer, m_incomingDataBytesRead, bytesToRead);
									// As with the header read, a read of zero or fewer bytes
									// ends this pass.
									if(bytesRead > 0)
									{
										m_incomingDataBytesRead += bytesRead;
									}
									else
									{
										exitLoop = true;
									}
								}
							}
							// Progress is the share of the overall length, so it tops out below
							// 100 until it is set to 100 on completion. Multiplying by 100 in int
							// can overflow for messages above about 21 MB.
							FileProgress = (m_incomingDataBytesRead * 100) / m_incomingDataSize;
						}

						// Check to see if we've got the total amount of bytes
						if ((m_incomingDataBytesRead + m_incomingHeaderBytesRead) == m_incomingDataSize)
						{
							// Deserialize the header
							MessageHeader header;
							using (MemoryStream memStream = new MemoryStream(m_incomingHeaderBuffer))
							{
								ByteReader reader = new ByteReader(memStream, m_isLittleEndian);
								header = new MessageHeader();
								header.Deserialize(reader);
							}


							// Indicate that incoming file handling is complete
							FileProgress = 100;


							// Instantiate the correct type of message based on the command in the header.
							OffloadMessage message = null;
							switch (header.Command)
							{
								case StoreDataSetMessage.CommandToken:
									message = new StoreDataSetMessage();
									break;

								case StoreDataSetResponseMessage.CommandToken:
									message = new StoreDataSetResponseMessage();
									break;

								case ReadDataSetMessage.CommandToken:
									message = new ReadDataSetMessage();
									break;

								case ReadDataSetResponseMessage.CommandToken:
									message = new ReadDataSetResponseMessage();
									break;

								case RejectedResponseMessage.CommandToken:
									message = new RejectedResponseMessage();
									break;

								default:
									message = new UnknownResponseMessage();
									break;
							}

							// Populate the message
							using (MemoryStream memStream = new MemoryStream(m_incomingDataBuffer))
							{
								ByteReader reader = new ByteReader(memStream, m_isLittleEndian);
								// A failed deserialisation is only logged. The message is still
								// passed to subscribers.
								if (!message.Deserialize(header, reader))
								{
									// Output some logging
									if (m_lastOutgoingMessage != null)
									{
										Log.Add(Severity.Warning, s_source, "Last sent message: '{0}', Length: {1}",
											m_lastOutgoingMessage.Header.Command, m_lastOutgoingMessage.Header.OverallMessageLength);
									}
									Log.Add(Severity.Warning, s_source, "Response: '{0}', Length: {1}",
										message.Header.Command, message.Header.OverallMessageLength);
								}

								// Raise the required event
								OnMessageReceived(new MessageReceivedEventArgs(message));

								// Prepare for next message
								m_incomingHeaderBytesRead = 0;
								m_incomingDataBytesRead = 0;
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Add(s_source, e);
				throw;
			}
		}


		/// <summary>
		/// Called when the socket does not respond within the timeout period.
		/// </summary>
		/// <param name="sender">
		/// The reference to ISocketNotifications.
		/// </param>
		void ISocketNotifications.OnTimeout(object sender)
		{
		}


		/// <summary>
		/// Called when there is data to write.
		/// </summary>
		/// <param name="sender">
		/// The reference to ISocketNotifications.
		/// </param>
		void ISocketNotifications.OnWrite(object sender)
		{
			try
			{
				while (true)
				{
					// Leftover bytes of the current buffer are sent before the next queued
					// message, so messages are never interleaved on the wire.
					if (m_outgoingBufferSent < m_outgoingBufferSize)
					{
						// Try to send the left over data from the outging buffer
						unsafe
						{
							fixed (byte* buffer = &m_outgoingBuffer[0])
							{
								int bytesLeft = m_outgoingBufferSize - m_outgoingBufferSent;
								int bytesSent = m_socket.Write(buffer, m_outgoingBufferSent, bytesLeft);
								// A write of zero or fewer bytes ends the pass, and sending
								// resumes on the next write notification.
								if (bytesSent > 0)
								{
									m_outgoingBufferSent += bytesSent;
								}
								else
								{
									break;
								}
							}
						}
					}
					else
					{
						// Get a new buffer to write
						byte[] data = null;
						lock (m_outgoingData)
						{
							if (m_outgoingData.Count > 0)
							{
								data = m_outgoingData.Dequeue();
							}
						}

						if (data != null)
						{
							m_outgoingBuffer = data;
							m_outgoingBufferSize = m_outgoingBuffer.Length;
							m_outgoingBufferSent = 0;
						}
						else
						{
							m_outgoingBufferSize = 0;
							m_outgoingBufferSent = 0;
						}

						// Equal counts here mean the queue was empty. The loop waits until
						// SendMessage calls StartWriting again.
						if (m_outgoingBufferSize == m_outgoingBufferSent)
						{
							// No data left to send, wait until start write is called again
							break;
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Add(s_source, e);
				throw;
			}
		}

		#endregion Socket Handler

		#region Event handlers

		/// <summary>
		/// Called when a message has been received by the socket.
		/// </summary>
		/// <param name="e">
		/// Details of the event.
		/// </param>
		private void OnMessageReceived(MessageReceivedEventArgs e)
		{
			EventHandler<MessageReceivedEventArgs> messageReceiveHandler = null;
			lock (m_syncLockEvent)
			{
				messageReceiveHandler = m_messageReceivedHandler;
			}
			if (messageReceiveHandler != null)
			{
				messageReceiveHandler(this, e);
			}
		}


		/// <summary>
		/// Called when the socket has connected to the device.
		/// </summary>
		/// <param name="e">
		/// Details of the event.
		/// </param>
		private void OnConnected(EventArgs e)
		{
			EventHandler connectedHandler = null;
			lock (m_syncLockEvent)
			{
				connectedHandler = m_connectedHandler;
			}

			if (connectedHandler != null)
			{
				connectedHandler(this, e);
			}
		}


		/// <summary>
		/// Called when the socket failed to connect to the device.
		/// </summary>
		/// <param name="e">
		/// Details of the event.
		/// </param>
		private void OnConnectFailed(EventArgs e)
		{
			EventHandler connectFailedHandler = null;
			lock (m_syncLockEvent)
			{
				connectFailedHandler = m_connectFailedHandler;
			}

			if (connectFailedHandler != null)
			{
				connectFailedHandler(this, e);
			}
		}


		/// <summary>
		/// Raised when the socket has disconnected from the device.
		/// </summary>
		/// <param name="e">
		/// Details of the event.
		/// </param>
		private void OnDisconnected(EventArgs e)
		{
			EventHandler disconnectedHandler = null;
			lock (m_syncLockEvent)
			{
				disconnectedHandler = m_disconnectedHandler;
			}

			if (disconnectedHandler != null)
			{
				disconnectedHandler(this, e);
			}
		}

		#endregion Event handlers

		#region Private data

		/// <summary>
		/// The time wait for a connection to complete, this is a bit longer than the actual TCP keep alive which is about 8 seconds because of the
		/// potential to disconnect from the network.
		/// </summary>
		private static readonly TimeSpan s_connectionTimeOut = TimeSpan.FromSeconds(10);


		/// <summary>
		/// Indicates the byte ordering on the device.
		/// </summary>
		private readonly bool m_isLittleEndian;


		/// <summary>
		/// Message received event handler.
		/// </summary>
		private EventHandler<MessageReceivedEventArgs> m_messageReceivedHandler;


		/// <summary>
		/// Connected event handler.
		/// </summary>
		private EventHandler m_connectedHandler;


		/// <summary>
		/// Connect failed event handler.
		/// </summary>
		private EventHandler m_connectFailedHandler;


		/// <summary>
		/// Disconnected event handler.
		/// </summary>
		private EventHandler m_disconnectedHandler;


		/// <summary>
		/// Flag that the connection hasn't been closed by explicit disconnection running to avoid startup resetting the socket.
		/// </summary>
		private bool m_disconnectSocket;


		/// <summary>
		/// Record the start time of a connection, this is used to allow a connection to the device where a connection failed is
		/// because the device has been switched off or is rebooting.
		/// </summary>
		private DateTime m_connectionStart;


		/// <summary>
		/// Socket connection to the device.
		/// </summary>
		private Socket m_socket;


		/// <summary>
		/// If the socket became disconnected we need to keep a reference to the IP endpoint in case of an explict socket connect request.
		/// </summary>
		private IPEndPoint m_remoteEndPoint;


		/// <summary>
		/// Data buffer for incoming data.
		/// </summary>
		private byte[] m_incomingDataBuffer = new byte[1000];


		/// <summary>
		/// How many actual data bytes have been read into the buffer.
		/// </summary>
		private int m_incomingDataBytesRead;


		/// <summary>
		/// The size of the current set of data to read.
		/// </summary>
		private int m_incomingDataSize;


		/// <summary>
		/// Buffer for incoming header data.
		/// </summary>
		private readonly byte[] m_incomingHeaderBuffer = new byte[MessageHeader.Size];


		/// <summary>
		/// How many bytes of the incoming header have been read into the buffer.
		/// </summary>
		private int m_incomingHeaderBytesRead;


		/// <summary>
		/// The amount of data that has been sent from the outgoing buffer.
		/// </summary>
		private int m_outgoingBufferSent;


		/// <summary>
		/// The size of the outgoing buffer.
		/// </summary>
		private int m_outgoingBufferSize;


		/// <summary>
		/// The current buffer of data to send.
		/// </summary>
		private byte[] m_outgoingBuffer;


		/// <summary>
		/// The last sent outgoing message (used for debugging errors in the data).
		/// </summary>
		private OffloadMessage m_lastOutgoingMessage;


		/// <summary>
		/// A queue of buffers to send.
		/// </summary>
		private System.Collections.Generic.Queue<byte[]> m_outgoingData = new System.Collections.Generic.Queue<byte[]>();


		/// <summary>
		/// Sync lock to ensure that events aren't interrupted by attempts to change the list of subcribers.
		/// </summary>
		private readonly object m_syncLockEvent = new object();


		/// <summary>
		/// Sync lock to ensure that the socket isn't connected and discconected at the same time.
		/// </summary>
		private readonly object m_syncLockSocket = new object();


		/// <summary>
		/// The current progress of incoming file transfer.
		/// </summary>
		private int m_fileProgress;


		/// <summary>
		/// File progress changed event handler.
		/// </summary>
		private EventHandler m_fileProgressChangedHandler;


		/// <summary>
		/// Event log source value for this class.
		/// </summary>
		private const string s_source = "OffloadSocketHandler";

		#endregion Private data

		#region IDisposable Support

		private void Dispose(bool disposing)
		{
			// The disconnect flag is set before the socket is disposed, so a connect failure
			// raised during disposal does not start a retry. Subscribers get a final Disconnected
			// event.
			if(disposing && m_socket != null)
			{
				lock(m_syncLockSocket)
				{
					m_disconnectSocket = true;
				}
				OnDisconnected(EventArgs.Empty);
				m_disconnectedHandler = null;
				m_socket.Dispose();
				m_socket = null;
			}
		}

		#endregion
	}
}
