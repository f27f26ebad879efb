using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Qualefen.Chp.Communication;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.Send
{
	/// <summary>
	/// A sender class that communicates with an external device using un-asynchronised TCP messages.
	/// </summary>
	public abstract class FixedHeaderTcpMessageSender
	{
		/// <summary>
		/// The name of the device this sender can communicate with.
		/// </summary>
		private readonly string m_deviceName;

		/// <summary>
		/// The IP end point of the remote server to which it sends.
		/// </summary>
		private readonly IPEndPoint m_remoteEndPoint;

		/// <summary>
		/// The bytes overhead in each message sent that don't need to be processed.
		/// </summary>
		private readonly int m_sendOverhead;

		/// <summary>
		/// The key to the Log entries that pertain to this object.
		/// </summary>
		private const string s_logSource = nameof(FixedHeaderTcpMessageSender);

		/// <summary>
		/// Create a <see cref="FixedHeaderTcpMessageSocketHandler"/> for connecting to the remote endpoint.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// The remote endpoint to connect to.
		/// </param>
		/// <returns>
		/// An initialised new instance of the <see cref="FixedHeaderTcpMessageSocketHandler"/> class.
		/// </returns>
		protected abstract FixedHeaderTcpMessageSocketHandler CreateSocketHandler(IPEndPoint remoteEndPoint);

		/// <summary>
		/// Initialises a new instance of the <see cref="FixedHeaderTcpMessageSender"/> class.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// The IP end point of the remote server to which to send.
		/// </param>
		/// <param name="sendOverhead">
		/// The bytes overhead in each message sent that don't need to be processed, this must be a positive integer.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="remoteEndPoint"/> is <c>null</c>.
		/// </exception>
		protected FixedHeaderTcpMessageSender(IPEndPoint remoteEndPoint, int sendOverhead)
			: this(string.Empty, remoteEndPoint, sendOverhead)
		{
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="FixedHeaderTcpMessageSender"/> class.
		/// </summary>
		/// <param name="deviceName">
		/// The name of the device the message sender will communicate with.
		/// </param>
		/// <param name="remoteEndPoint">
		/// The IP end point of the remote server to which to send.
		/// </param>
		/// <param name="sendOverhead">
		/// The bytes overhead in each message sent that don't need to be processed, this must be a positive integer.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="remoteEndPoint"/> is <c>null</c>.
		/// </exception>
		protected FixedHeaderTcpMessageSender(string deviceName, IPEndPoint remoteEndPoint, int sendOverhead)
		{
			if (deviceName == null)
			{
				throw new ArgumentNullException(nameof(deviceName));
			}
			if (remoteEndPoint == null)
			{
				throw new ArgumentNullException(nameof(remoteEndPoint));
			}
			// Zero is rejected as well as negative values, because it would remove the subtraction
			// that leaves only the payload in the progress total.
			if (sendOverhead <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(sendOverhead));
			}

			m_deviceName = deviceName;
			m_remoteEndPoint = remoteEndPoint;
			m_sendOverhead = sendOverhead;
		}

		/// <summary>
		/// Sends the specified message multiple times until it is acknowledged or the maximum number of attempts has been made, then closes the socket.
		/// </summary>
		/// <param name="maxAttempts">
		/// The maximum number of times to attempt to send the message.
		/// </param>
		/// <param name="message">
		/// The message to send.
		/// </param>
		/// <param name="progressProportion">
		/// The object to update with progress on the sending of the message.
		/// </param>
		/// <param name="cancellationToken">
		/// Used to observe cancellation signals while sending.
		/// </param>
		/// <param name="deviceConnectionStatus">
		/// The device connection status.
		/// </param>
		/// <exception cref="TimeoutException">
		/// The operation sending, receiving, or closing the socket timed out too many times.
		/// </exception>
		/// <exception cref="IOException">
		/// Too many failures sending from the socket.
		/// </exception>
		/// <exception cref="SocketException">
		/// Too many failures sending or receiving from the socket.
		/// </exception>
		[Obsolete("Use the implementation providing message names")]
		protected void SendMessage(int maxAttempts, MemoryStream message, IProgress<double> progressProportion, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
		{
			// The default display name and the "message" log name meet the non-empty checks in the
			// named overload.
			SendMessage(maxAttempts, message, progressProportion, cancellationToken, deviceConnectionStatus, Properties.Resources.DisplayName_UnknownMessage, "message");
		}

		/// <summary>
		/// Sends the specified named message multiple times until it is acknowledged or the maximum number of attempts has been made, then closes the socket.
		/// </summary>
		/// <param name="maxAttempts">
		/// The maximum number of times to attempt to send the message.
		/// </param>
		/// <param name="message">
		/// The message to send.
		/// </param>
		/// <param name="progressProportion">
		/// The object to update with progress on the sending of the message.
		/// </param>
		/// <param name="cancellationToken">
		/// Used to observe cancellation signals while sending.
		/// </param>
		/// <param name="deviceConnectionStatus">
		/// The device connection status.
		/// </param>
		/// <param name="messageDisplayName">
		/// The name of the message to send, as it should appear to the end-user.
		/// </param>
		/// <param name="loggedMessageName">
		/// The name of the message to send, as it should appear in the logs.
		/// </param>
		/// <exception cref="TimeoutException">
		/// The operation sending, receiving, or closing the socket timed out too many times.
		/// </exception>
		/// <exception cref="IOException">
		/// Too many failures sending from the socket.
		/// </exception>
		/// <exception cref="SocketException">
		/// Too many failures sending or receiving from the socket.
		/// </exception>
		/// <remarks>
		/// This method uses a separate thread for sending messages, this is due to the lack of support for asynchronous programming
		/// in the firmware update CAN interface, this was identified as a problem as when the send task is cancelled during firmware
		/// update transmission, the user will not receive the update cancelled prompt, which was used to warn of limitations in the
		/// firmware update sending process.
		/// </remarks>
		protected void SendMessage(int maxAttempts, MemoryStream message, IProgress<double> progressProportion, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, string messageDisplayName, string loggedMessageName)
		{
			// Check the parameters
			if (maxAttempts <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(maxAttempts));
			}
			if (message == null)
			{
				throw new ArgumentNullException(nameof(message));
			}
			if (progressProportion == null)
			{
				throw new ArgumentNullException(nameof(progressProportion));
			}
			if (deviceConnectionStatus == null)
			{
				throw new ArgumentNullException(nameof(deviceConnectionStatus));
			}
			// An empty name is rejected here too, but the exception reported is
			// ArgumentNullException.
			if (string.IsNullOrEmpty(messageDisplayName))
			{
				throw new ArgumentNullException(nameof(messageDisplayName));
			}
			if (string.IsNullOrEmpty(loggedMessageName))
			{
				throw new ArgumentNullException(nameof(loggedMessageName));
			}

			// Set up progress updating
			int totalBytesToSend = (int)message.Length - m_sendOverhead;
			// The running total is shared by every attempt, so bytes resent on a retry add to it;
			// the clamp in UpdateProgress caps it at the total.
			int bytesSentSoFar = 0;
			Progress<int> progressBytes = new Progress<int>(
				(int bytesSent) =>
				{
					progressProportion.Report(UpdateProgress(totalBytesToSend, bytesSent, ref bytesSentSoFar));
				});

			// Attempt sending multiple times in case the modem fails first time
			for (int attempt = 1; attempt <= maxAttempts; ++attempt)
			{
				// Cancellation and disconnection are checked before each attempt, so no new socket
				// is opened after either one.
				cancellationToken.ThrowIfCancellationRequested();
				deviceConnectionStatus.ThrowIfDisconnected(m_deviceName);

				// A new socket handler is created and disposed on every attempt, so a failed
				// connection is never reused.
				using (FixedHeaderTcpMessageSocketHandler socketHandler = CreateSocketHandler(m_remoteEndPoint))
				{
					// Blocking on Result keeps this method synchronous; any exception from the
					// inner tasks comes back wrapped in an AggregateException.
					if (Connect(socketHandler, attempt, maxAttempts, cancellationToken, deviceConnectionStatus).Result == SocketHandlerResult.Success)
					{
						SocketHandlerResult results = SendMessage(socketHandler, message, attempt, maxAttempts, progressBytes, cancellationToken, deviceConnectionStatus, messageDisplayName, loggedMessageName).Result;
						// A Failure on the final attempt never gets here, because the Log methods
						// throw SendException when attempt equals maxAttempts.
						if (results == SocketHandlerResult.Success)
						{
							// If the send succeeded, break out of all attempts to either connect or send
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Connects the client socket in the specified <see cref="FixedHeaderTcpMessageSocketHandler"/> to its remote endpoint.
		/// </summary>
		/// <param name="socketHandler">
		/// The <see cref="FixedHeaderTcpMessageSocketHandler"/> to use.
		/// </param>
		/// <param name="attempt">
		/// Which attempt number this is.
		/// </param>
		/// <param name="maxAttempts">
		/// The maximum number of connection attempts.
		/// </param>
		/// <param name="cancellationToken">
		/// Used to observe cancellation signals.
		/// </param>
		/// <param name="deviceConnectionStatus">
		/// The device connection status.
		/// </param>
		/// <returns>
		/// An instance of the <see cref="SocketHandlerResult"/> enumeration indicating whether the send completed, failed, or partially completed.
		/// </returns>
		/// <exception cref="TimeoutException">
		/// The connection operation timed out too many times.
		/// </exception>
		/// <exception cref="SocketException">
		/// Too many failures connecting to the remote endpoint.
		/// </exception>
		private async Task<SocketHandlerResult> Connect(FixedHeaderTcpMessageSocketHandler socketHandler, int attempt, int maxAttempts, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
		{
			// Log the attempt
			if (attempt > 1)
			{
				Log.Add(Severity.Information, s_logSource, "Connecting socket to {0}, retry {1}", socketHandler.RemoteEndPoint, attempt - 1);
			}
			SocketHandlerResult results = SocketHandlerResult.Failure;

			// If a timeout is thrown, we handle the 'could not connect' in the same way as a timeout, so they are handled together here
			try
			{
				// Make the first attempt to connect to the remote endpoint.
				WaitHandle disconnected = deviceConnectionStatus.GetMonitoredDevice(m_deviceName).DisconnectedWaitHandle;
				// The disconnected handle together with the callback lets the connect stop when
				// the monitored device drops.
				results = await socketHandler.Connect(cancellationToken, disconnected, () => deviceConnectionStatus.ThrowIfDisconnected(m_deviceName));

				// Log the result
				LogConnectResult(results, socketHandler, attempt, maxAttempts);
			}
			catch (TimeoutException e)
			{
				// Timeouts before the final attempt are only logged, and Failure is returned so
				// the loop tries again.
				if (attempt < maxAttempts)
				{
					Log.Add(Severity.Warning, s_logSource, "Failed to connect to {0} (Timeout)", socketHandler.RemoteEndPoint);
				}
				else
				{
					throw new SendException(Properties.Resources.SendResult_SocketConnectionTimeout, string.Format(CultureInfo.InvariantCulture, "Failed to connect to {0} (Timeout)", socketHandler.RemoteEndPoint), e);
				}
			}
			return results;
		}

		/// <summary>
		/// Logs the result of making a connection on the socket.
		/// </summary>
		/// <param name="result">
		/// The results of the connection operation.
		/// </param>
		/// <param name="socketHandler">
		/// The socket handler that was used to make the connection.
		/// </param>
		/// <param name="attempt">
		/// Which attempt it was.
		/// </param>
		/// <param name="maxAttempts">
		/// The maximum number of attempts that will be made.
		/// </param>
		private static void LogConnectResult(SocketHandlerResult result, FixedHeaderTcpMessageSocketHandler socketHandler, int attempt, int maxAttempts)
		{
			// Throws on the final Failure attempt and on any TerminalFailure, so callers only ever
			// see Success or a retryable Failure.
			switch (result)
			{
				case SocketHandlerResult.Success:
					// Only log this if it was a retry
					if (attempt > 1)
					{
						Log.Add(Severity.Information, s_logSource, "Connected to socket {0}, on retry {1}", socketHandler.RemoteEndPoint, attempt - 1);
					}
					break;

				case SocketHandlerResult.Failure:
					if (attempt < maxAttempts)
					{
						Log.Add(Severity.Warning, s_logSource, "Failed to connect to {0}", socketHandler.RemoteEndPoint);
					}
					else
					{
						throw new SendException(Properties.Resources.SendResult_SocketConnectionFailure, string.Format(CultureInfo.InvariantCulture, "Failed to connect to {0}", socketHandler.RemoteEndPoint));
					}
					break;

				case SocketHandlerResult.TerminalFailure:
					// A terminal failure stops all retries at once, whatever the attempt number.
					throw new SendException(Properties.Resources.SendResult_TerminalSocketConnectionFailure, string.Format(CultureInfo.InvariantCulture, "Failed to connect to {0} (terminal socket error)", socketHandler.RemoteEndPoint));

				default:
					throw new UnexpectedEnumValueException(nameof(result), (int)result, typeof(SocketHandlerResult));
			}
		}

		/// <summary>
		/// Sends the specified message through the specified <see cref="FixedHeaderTcpMessageSocketHandler"/>.
		/// </summary>
		/// <param name="socketHandler">
		/// The <see cref="FixedHeaderTcpMessageSocketHandler"/> to use.
		/// </param>
		/// <param name="message">
		/// The message to send.
		/// </param>
		/// <param name="attempt">
		/// Which attempt number this is.
		/// </param>
		/// <param name="maxAttempts">
		/// The maximum number of attempts.
		/// </param>
		/// <param name="progressBytes">
		/// The object to update with number of bytes sent.
		/// </param>
		/// <param name="cancellationToken">
		/// Used to observe cancellation signals.
		/// </param>
		/// <param name="deviceConnectionStatus">
		/// The device connection status.
		/// </param>
		/// <param name="messageDisplayName">
		/// The name of the message to send, as it should appear to the end-user.
		/// </param>
		/// <param name="loggedMessageName">
		/// The name of the message to send, as it should appear in the logs.
		/// </param>
		/// <returns>
		/// An instance of the <see cref="SocketHandlerResult"/> enumeration indicating whether the send was completed, failed, or partially completed.
		/// </returns>
		/// <exception cref="TimeoutException">
		/// The send operation timed out too many times.
		/// </exception>
		/// <exception cref="IOException">
		/// Failed to send while it was connecting.
		/// </exception>
		/// <exception cref="SocketException">
		/// Too many failures connecting to the remote endpoint or sending.
		/// </exception>
		private async Task<SocketHandlerResult> SendMessage(FixedHeaderTcpMessageSocketHandler socketHandler, MemoryStream message, int attempt, int maxAttempts, IProgress<int> progressBytes, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, string messageDisplayName, string loggedMessageName)
		{
			// Log the attempt
			AddLogEntry(Severity.Debug, "Sending {0} message attempt {1}/{2}", loggedMessageName, attempt, maxAttempts);
			// The result starts as Failure, so a timed-out attempt before the last one, caught
			// below, is returned as Failure and the retry loop tries again.
			SocketHandlerResult results = SocketHandlerResult.Failure;

			// Reset home the position of the serialised memory stream
			message.Seek(0, SeekOrigin.Begin);

			// If a timeout is thrown, we handle the 'could not send' in the same way as a timeout, so they are handled together here
			try
			{
				// Send the message
				WaitHandle disconnected = deviceConnectionStatus.GetMonitoredDevice(m_deviceName).DisconnectedWaitHandle;
				results = await socketHandler.SendMessage(message, progressBytes, cancellationToken, disconnected, () => deviceConnectionStatus.ThrowIfDisconnected(m_deviceName));
				LogSendResult(results, attempt, maxAttempts, messageDisplayName, loggedMessageName);
			}
			catch (TimeoutException e)
			{
				// Only the final timeout becomes a SendException, carrying the user-facing text
				// and the logged name.
				if (attempt < maxAttempts)
				{
					AddLogEntry(Severity.Warning, "Send {0} message attempt {1}/{2} failed (Timeout)", loggedMessageName, attempt, maxAttempts);
				}
				else
				{
					throw new SendException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.SendResult_TimeoutSendingMessage, messageDisplayName), string.Format(CultureInfo.InvariantCulture, "Timed out sending {0}", loggedMessageName), e);
				}
			}
			return results;
		}

		/// <summary>
		/// Logs the result of a send attempt using the specified <see cref="FixedHeaderTcpMessageSocketHandler"/>.
		/// </summary>
		/// <param name="result">
		/// The result of sending.
		/// </param>
		/// <param name="attempt">
		/// Which attempt it was.
		/// </param>
		/// <param name="maxAttempts">
		/// The maximum number of attempts.
		/// </param>
		/// <param name="messageDisplayName">
		/// The name of the message to send, as it should appear to the end-user.
		/// </param>
		/// <param name="loggedMessageName">
		/// The name of the message to send, as it should appear in the logs.
		/// </param>
		private static void LogSendResult(SocketHandlerResult result, int attempt, int maxAttempts, string messageDisplayName, string loggedMessageName)
		{
			switch (result)
			{
				case SocketHandlerResult.Success:
					AddLogEntry(Severity.Debug, "Sent {0} message", loggedMessageName);
					break;

				case SocketHandlerResult.Failure:
					if (attempt < maxAttempts)
					{
						AddLogEntry(Severity.Warning, "Send {0} message attempt {1}/{2} failed", loggedMessageName, attempt, maxAttempts);
					}
					else
					{
						// The user-facing text is formatted with the current culture and the log
						// text with the invariant culture.
						throw new SendException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.SendResult_SocketSendFailure, messageDisplayName), string.Format(CultureInfo.InvariantCulture, "Failed to send {0}", loggedMessageName));
					}
					break;

				case SocketHandlerResult.TerminalFailure:
					throw new SendException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.SendResult_TerminalSocketSendFailure, messageDisplayName), string.Format(CultureInfo.InvariantCulture, "Terminal failure sending {0}", loggedMessageName));

				default:
					throw new UnexpectedEnumValueException(nameof(result), (int)result, typeof(SocketHandlerResult));
			}
		}

		/// <summary>
		/// Updates the progress object with some more bytes sent.
		/// </summary>
		/// <param name="totalBytesToSend">
		/// The total number of bytes that have to be sent.
		/// </param>
		/// <param name="bytesSent">
		/// The latest number of bytes sent to the remote endpoint.
		/// </param>
		/// <param name="bytesSendSoFar">
		/// The total number of bytes sent to the remote endpoint.
		/// </param>
		/// <returns>
		/// The latest progress proportion.
		/// </returns>
		private static double UpdateProgress(int totalBytesToSend, int bytesSent, ref int bytesSendSoFar)
		{
			bytesSendSoFar += bytesSent;
			if (bytesSendSoFar > totalBytesToSend)
			{
				// If somehow we have set more bytes than was total, don't exceed 100%
				Log.Add(Severity.Information, s_logSource, "Total bytes sent {0}, has exceeded total bytes to send {1}", bytesSendSoFar, totalBytesToSend);
				// The clamp holds the reported proportion at 1.0 or below, even when retries
				// resend bytes.
				bytesSendSoFar = totalBytesToSend;
			}
			else if (bytesSendSoFar < 0)
			{
				// bytesSentSoFar wrapped round on exceeding its maximum, but totalBytesToSend was larger than allowed
				// This shouldn't occur because the flash image was checked for size when it was added
				Log.Add(Severity.Information, s_logSource, "Total bytes sent {0} is negative", bytesSendSoFar);
				// A running total that overflows int wraps to a negative number, so it is reset to
				// zero here.
				bytesSendSoFar = 0;
			}

			// Return the proportion of the progress
			return (double)bytesSendSoFar / totalBytesToSend;
		}

		/// <summary>
		/// Adds an entry to the log with the given source and specified severity and text.
		/// </summary>
		/// <param name="severity">
		/// The severity of the entry.
		/// </param>
		/// <param name="logText">
		/// The text of the log entry.
		/// </param>
		/// <param name="args">
		/// The arguments to format into the log text. This is optional.
		/// </param>
		private static void AddLogEntry(Severity severity, string logText, params object[] args)
		{
			Log.Add(severity, s_logSource, logText, args);
		}
	}
}
