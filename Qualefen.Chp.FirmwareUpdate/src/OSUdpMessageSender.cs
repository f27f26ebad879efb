using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using Qualefen.Chp.Communication.OSMessages;

namespace Qualefen.Chp.FirmwareUpdate
{
	/// <summary>
	/// Encapsulates a UDP socket based mechanism for sending OS messages and
	/// handling retry scenarios.
	/// </summary>
	internal sealed class OSUdpMessageSender : IDisposable, ISocketNotifications
	{
		private readonly string m_deviceName;
		private readonly bool m_isLittleEndian;

		private OSUdpMessage m_message;   // Message being sent.
		
		private readonly IPEndPoint  m_endPoint;
		private UdpSocket m_socket;
		private bool m_writePending;
		private readonly static TimeSpan s_timeoutForNetworkConnected = TimeSpan.FromSeconds(30.0);

		private const int s_socketTimeout = 200;   // Millseconds
		private const int s_maxRetries = 10;       // Number of times to retry.
		private const string s_logSource = "OSUdpMessageSender";
		private const string s_nullMessage = "(null)";

		private ManualResetEvent m_signalSuccess = new ManualResetEvent(false);  // Success event handler.
		/// <summary>
		/// Auto-reset, so each wait consumes one retry signal. Several Set calls made before the
		/// wait collapse into one retry.
		/// </summary>
		private AutoResetEvent m_signalRetry = new AutoResetEvent(false);        // Retry event handler.
		private ManualResetEvent m_signalFatalError = new ManualResetEvent(false);

		/// <summary>
		/// Initializes a new instance of the <see cref="OSUdpMessageSender"/> class.
		/// </summary>
		/// <param name="endpoint">IP endpoint OS.</param>
		/// <param name="isLittleEndian">Byte orer flag.</param>
		public OSUdpMessageSender(IPEndPoint endpoint, bool isLittleEndian)
		{
			if (endpoint == null)
			{
				throw new ArgumentNullException(nameof(endpoint));
			}

			m_endPoint = endpoint;
			m_isLittleEndian = isLittleEndian;

			// Setup the socket.
			m_socket = new UdpSocket(this, s_socketTimeout,
				string.Format(CultureInfo.InvariantCulture, "{0} Socket ({1})", s_logSource, s_logSource));
			// IPAddress.Any with port 0 lets the OS choose the local address and an ephemeral
			// port.
			m_socket.Initialize(new IPEndPoint(IPAddress.Any, 0));
		}

		/// <summary>
		/// The device name is only passed to ThrowIfDisconnected. The other constructor leaves it
		/// null.
		/// </summary>
		public OSUdpMessageSender(string deviceName, IPEndPoint endpoint, bool isLittleEndian)
			: this(endpoint, isLittleEndian)
		{
			if (deviceName == null)
			{
				throw new ArgumentNullException(nameof(deviceName));
			}

			m_deviceName = deviceName;
		}

		/// <summary>
		/// Releases all resources used by the <see cref="OSUdpMessageSender"/> instance.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing">
		/// <list type="bullet">
		/// <item>
		/// <description><c>true</c> to release both managed and unmanaged resources, otherwise
		/// <c>false</c> to release only the unmanaged resources.</description>
		/// </item>
		/// </list>
		/// </param>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Release events.
				if (m_socket != null)
				{
					m_socket.Dispose();
					// Fields are nulled so a second Dispose call does nothing.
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

		private string MessageName
		{
			get
			{
				// m_message stays null until the first Send, so log text shows "(null)" before
				// then.
				if (m_message == null)
				{
					return s_nullMessage;
				}

				return m_message.GetType().Name;
			}
		}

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
		/// Sends the message and handles the retry logic.
		/// </summary>
		/// <param name="message">Message.</param>
		public void Send(OSUdpMessage message, CancellationToken cancellationToken, DeviceStatus deviceConnectionStatus)
		{
			if (message == null)
			{
				throw new ArgumentNullException(nameof(message));
			}

			if (deviceConnectionStatus == null)
			{
				throw new ArgumentNullException(nameof(deviceConnectionStatus));
			}

			m_message = message;
			m_signalSuccess.Reset();
			bool success = false;

			var isDisconnectedWaitHandle = deviceConnectionStatus.DisconnectedWaitHandle;
			if (!deviceConnectionStatus.IsConnected)
			{
				// The result is not checked. After 30 seconds the loop runs anyway, and the
				// disconnected handle in the main wait decides the outcome.
				WaitHandle.WaitAny(new WaitHandle[] { deviceConnectionStatus.ConnectedWaitHandle }, s_timeoutForNetworkConnected);
			}

			// WaitAny returns the lowest index when several handles are signaled, so cancel wins
			// over disconnect, disconnect over fatal error, and fatal error over success and
			// retry. The order must match the case labels below.
			WaitHandle[] waitHandles = new WaitHandle[] { cancellationToken.WaitHandle, isDisconnectedWaitHandle, m_signalFatalError, m_signalSuccess, m_signalRetry };

			// Keep trying until we've got a response or we reach the max retry limit.
			for (var retries = 0; retries <= s_maxRetries; ++retries)
			{
				if (retries > 0)
				{
					// We are re-sending the message.
					Log.Add(Severity.Info, s_logSource, "Attempting to resend '{0}'. Retry #{1}", this.MessageName, retries);
				}

				// Trigger the next write.
				m_writePending = true;
				m_socket.StartWriting();

				switch (WaitHandle.WaitAny(waitHandles, System.Threading.Timeout.InfiniteTimeSpan))
				{
					default:
						throw new InvalidOperationException("Unexpected wait handle result");

					case 0:
						Log.Add(Severity.Warning, s_logSource, "Canceled sending '{0}'.", this.MessageName);
						cancellationToken.ThrowIfCancellationRequested();
						break;

					case 1:
						Log.Add(Severity.Error, s_logSource, "Disconnected sending '{0}'.", this.MessageName);
						deviceConnectionStatus.ThrowIfDisconnected(m_deviceName);
						break;

					case 2:
						throw new SendException(
							string.Format(CultureInfo.CurrentCulture, Properties.Resources.SendResult_TerminalSocketSendFailure, MessageDisplayName),
							string.Format(CultureInfo.InvariantCulture, "Terminal failure sending '{0}'.", MessageName));

					case 3:
						// Success!
						success = true;
						break;

					case 4:
						// On the last attempt (retries == 10) a retry signal ends the send with a
						// failure instead of another resend.
						if (retries < s_maxRetries)
						{
							Log.Add(Severity.Warning, s_logSource, "Retry sending '{0}'.", this.MessageName);
						}
						else
						{
							throw new SendException(
								string.Format(CultureInfo.CurrentCulture, Properties.Resources.SendResult_SocketSendFailure, MessageDisplayName),
								string.Format(CultureInfo.InvariantCulture, "Failed to send '{0}'.", MessageName));
						}
						break;

					case WaitHandle.WaitTimeout:
						if (retries < s_maxRetries)
						{
							Log.Add(Severity.Warning, s_logSource, "Timeout sending '{0}'.", this.MessageName);
						}
						else
						{
							throw new SendException(
								string.Format(CultureInfo.CurrentCulture, Properties.Resources.SendResult_TimeoutSendingMessage, MessageDisplayName),
								string.Format(CultureInfo.InvariantCulture, "Timeout sending '{0}'.", MessageName));
						}
						break;
				}

				if (success == true)
				{
					// We are done.
					break;
				}
			}
		}

		/// <summary>
		/// Writes the packet.
		/// </summary>
		/// <param name="packetData">Packet data.</param>
		private unsafe void WritePacket(byte[] packetData)
		{
			// fixed pins the array while the socket writes from the pointer. An empty array makes
			// element 0 throw IndexOutOfRangeException.
			fixed (byte* bytePointer = &packetData[0])
			{
				m_socket.Write(bytePointer, 0, packetData.Length, m_endPoint);
			}
		}

		/// <summary>
		/// Reads the packet.
		/// </summary>
		/// <param name="packetData">Packet data.</param>
		/// <returns>The packet.</returns>
		private unsafe int ReadPacket(byte[] packetData)
		{
			int bytesRead;
			fixed (byte* bytePointer = &packetData[0])
			{
				bytesRead = m_socket.Read(bytePointer, 0, packetData.Length, out IPEndPoint remoteEndPoint);
			}

			return bytesRead;
		}

		#region ISocketNotifications Members

		/// <summary>
		/// Callback triggered when the sockets connects to a port.
		/// </summary>
		/// <param name="sender">Sockets sender.</param>
		public void OnConnect(object sender)
		{
		}

		/// <summary>
		/// Callback triggered when the sockets fails to connects to a port.
		/// </summary>
		/// <param name="sender">Sockets sender.</param>
		/// <param name="exception">Sockets exception.</param>
		public void OnConnectFailed(object sender, SocketException exception)
		{
			if (exception == null)
			{
				throw new ArgumentNullException(nameof(exception));
			}

			Log.Add(Severity.Warning, s_logSource, "Connection failed ({0})", exception.Message);
			m_signalRetry.Set();
		}

		/// <summary>
		/// Callback triggered when the sockets disconnects.
		/// </summary>
		/// <param name="sender">Sockets sender.</param>
		public void OnDisconnect(object sender)
		{
			Log.Add(Severity.Warning, s_logSource, "Disconnected");
			m_signalRetry.Set();
		}

		/// <summary>
		/// Callback triggered when the sockets times out.
		/// </summary>
		/// <param name="sender">Sockets sender.</param>
		public void OnTimeout(object sender)
		{
			Log.Add(Severity.Warning, s_logSource, "Timeout sending '{0}'", this.MessageName);
			m_signalRetry.Set();
		}

		/// <summary>
		/// Callback triggered when the sockets are requesting to write data.
		/// </summary>
		/// <param name="sender">Sockets sender.</param>
		public void OnWrite(object sender)
		{
			if (m_writePending)
			{
				m_writePending = false;

				// Grab the bytes of data from the message object.
				byte[] packetData;
				using (MemoryStream memStream = new MemoryStream())
				{
					ByteStreamWriter writer = new ByteStreamWriter(memStream, m_isLittleEndian);

					// Encode message.
					m_message.EncodeMessage(writer);
					packetData = memStream.ToArray();
				}

				// Attempt to write the packet.
				try
				{
					this.WritePacket(packetData);
				}
				catch (SocketException ex)
				{
					Log.Add(Severity.Error, s_logSource, "Socket error sending '{0}' Message ({1})", this.MessageName, ex.Message);
					// Non-terminal socket errors lead to a resend. Terminal ones set the fatal
					// handle, and Send then throws the terminal-failure exception.
					if (!ex.IsTerminalSocketError)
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
					// Socket was shutdown before the message could be sent.
					m_signalFatalError.Set();
				}
			}
		}

		/// <summary>
		/// Callback triggered when the sockets are requesting to read data.
		/// </summary>
		/// <param name="sender">Sockets sender.</param>
		public void OnRead(object sender)
		{
			// 65535 bytes covers any UDP payload, so a single read never truncates a datagram.
			byte[] packetData = new byte[UInt16.MaxValue];
			int bytesRead = this.ReadPacket(packetData);

			// Datagrams shorter than 4 bytes raise no signal, so Send keeps waiting for another
			// event.
			if (bytesRead >= 4)
			{
				// The stream spans the whole 65535-byte buffer, not just bytesRead, so the decoder
				// can read zeroed bytes past the datagram.
				using (Stream memStream = new MemoryStream(packetData, false))
				{
					ByteStreamReader reader = new ByteStreamReader(memStream, m_isLittleEndian);

					// Decode Message.
					if (m_message.DecodeResponse(reader) == true)
					{
						m_signalSuccess.Set();
					}
					else
					{
						Log.Add(Severity.Warning, s_logSource, "Failed to decode response to '{0}'", this.MessageName);
						m_signalRetry.Set();
					}
				}
			}
		}

		#endregion
	}
}
