using System;
using System.Globalization;
using System.Threading;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.Send
{
	/// <summary>
	/// A send task to send data using the Adaptive Data patching protocol.
	/// </summary>
	[Serializable]
	public sealed class PatchDataSetsSendTask : ISendTask, IReportsProgress
	{
		/// <summary>
		/// How long the PatchDataSetsSendTask should wait for replies before timing it out.
		/// </summary>
		private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(2);

		/// <summary>
		/// The maximum number of attempts to make sending messages on the socket if communication is failing.
		/// </summary>
		private const int s_maxSendAttempts = 5;

		/// <summary>
		/// The maximum number of attempts to make to connect to the remote server.
		/// </summary>
		private const int s_maxConnectionAttempts = 3;

		/// <summary>
		/// The key to the Log entries that pertain to this object.
		/// </summary>
		private const string s_logSource = nameof(PatchDataSetsSendTask);

		/// <summary>
		/// The key of the device.
		/// </summary>
		private readonly DeviceKey m_deviceKey;

		/// <summary>
		/// The sender.
		/// </summary>
		private readonly BaseAsyncDataSetMessageSender m_sender;

		/// <summary>
		/// The total number of bytes that will be sent by this send task.
		/// </summary>
		private int m_totalBytesToSend;

		/// <summary>
		/// The total number of bytes sent to the device.
		/// </summary>
		private int m_totalBytesSent;

		/// <summary>
		/// Initialises a new instance of the <see cref="PatchDataSetsSendTask"/> class using the specified send.
		/// </summary>
		/// <param name="sendPhase">
		/// The phase of the evaluation the send operation performed by his <see cref="ISendTask"/> belongs to.
		/// </param>
		/// <param name="description">
		/// The description.
		/// </param>
		/// <param name="deviceKey">
		/// The device key.
		/// </param>
		/// <param name="sender">
		/// The sender that will send the Adaptive Data patch.
		/// </param>
		/// <param name="totalBytesToSend">
		/// The total number of bytes to send.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="description"/> is <c>null</c>.
		/// or
		/// <paramref name="deviceKey"/> is <c>null</c>.
		/// or
		/// <paramref name="sender"/> is <c>null</c>.
		/// </exception>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="totalBytesToSend"/> is negative.
		/// </exception>
		public PatchDataSetsSendTask(SendPhase sendPhase, string description, DeviceKey deviceKey, BaseAsyncDataSetMessageSender sender, int totalBytesToSend = 0)
		{
			// An empty description is rejected too, but the exception reported is
			// ArgumentNullException.
			if (string.IsNullOrEmpty(description))
			{
				throw new ArgumentNullException(nameof(description));
			}
			if (deviceKey == null)
			{
				throw new ArgumentNullException(nameof(deviceKey));
			}
			// Zero is allowed and means the total is unknown; SendAsync then reports a byte count
			// but no proportion.
			if (totalBytesToSend < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(totalBytesToSend));
			}
			if (sender == null)
			{
				throw new ArgumentNullException(nameof(sender));
			}

			SendPhase = sendPhase;
			Description = description;
			m_deviceKey = deviceKey;
			m_totalBytesToSend = totalBytesToSend;
			m_sender = sender;
		}

		#region ISendTask Members

		/// <summary>
		/// Gets the phase of the evaluation the send operation performed by this <see cref="ISendTask"/> belongs to.
		/// </summary>
		public SendPhase SendPhase { get; private set; }

		/// <summary>
		/// Gets a brief description of the purpose of this <see cref="ISendTask"/>, this is used to create the status message.
		/// </summary>
		public string Description { get; private set; }

		/// <summary>
		/// Executes the send task.
		/// </summary>
		/// <param name="cancellationToken">
		/// A token allowing the task to detect cancellation requests.
		/// </param>
		/// <param name="deviceConnectionStatus">
		/// The device connection status.
		/// </param>
		/// <param name="parameters">
		/// The evaluation parameters.
		/// </param>
		/// <exception cref="SendException">
		/// Unable to send data.
		/// </exception>
		/// <remarks>
		/// When the send task is executed within an evaluation, send exceptions thrown by the task are added to the evaluation log.
		/// </remarks>
		public void Execute(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
		{
			if (deviceConnectionStatus == null)
			{
				throw new ArgumentNullException(nameof(deviceConnectionStatus));
			}

			// Blocking with Wait makes Execute synchronous; exceptions from the sender come back
			// wrapped in an AggregateException.
			SendAsync(cancellationToken, deviceConnectionStatus).Wait();
		}

		#endregion ISendTask Members

		#region IReportsProgress Members

		/// <summary>
		/// Gets or sets an object for reporting the overall progress of the send.
		/// </summary>
		public IProgress<double> ProgressProportion { get; set; }

		/// <summary>
		/// Gets or sets an object for reporting extra detail on the overall progress of the send.
		/// </summary>
		public IProgress<string> ProgressDetails { get; set; }

		#endregion IReportsProgress Members

		/// <summary>
		/// Send the first change using Adaptive Patch message samples.
		/// </summary>
		/// <param name="cancellationToken">
		/// The cancellation token.
		/// </param>
		/// <param name="deviceConnectionStatus">
		/// The device connection status.
		/// </param>
		/// <returns>
		/// The awaitable object that this method is waited on with in <see cref="Execute(CancellationToken, DeviceConnectionStatus, MetadataDeviceContextParameters)"/>.
		/// </returns>
		private async System.Threading.Tasks.Task SendAsync(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
		{
			// Set up progress updating
			Progress<int> progressBytes;
			// The choice is made once per send, based on the total passed to the constructor.
			if (m_totalBytesToSend == 0)
			{
				// If we don't know the total number of bytes we will be sending, use a progress updating method that does not set the proportion
				progressBytes = new Progress<int>(
					(int bytesSent) =>
					{
						UpdateProgressWithoutProportion(bytesSent);
					});
			}
			else
			{
				// Otherwise, if we do know the total number of bytes, we can set the progress proportion
				progressBytes = new Progress<int>(
					(int bytesSent) =>
					{
						UpdateProgress(bytesSent);
					});
			}

			// Send the patch
			await m_sender.Send(s_maxSendAttempts, s_maxConnectionAttempts, s_timeout, progressBytes, cancellationToken, deviceConnectionStatus);
		}

		/// <summary>
		/// Updates the progress details with activity whose progress proportion we do not know.
		/// </summary>
		/// <param name="bytesSent">
		/// The number of bytes sent during the update.
		/// </param>
		private void UpdateProgressWithoutProportion(int bytesSent)
		{
			// m_totalBytesSent is never reset, so executing the same task again keeps adding to
			// the earlier total.
			m_totalBytesSent += bytesSent;

			if (m_totalBytesSent < 0)
			{
				// This shouldn't occur because we don't know how many bytes will be sent at most
				AddLogEntry(Severity.Information, string.Format(CultureInfo.InvariantCulture, "Total bytes sent {0} is negative", m_totalBytesSent));
				m_totalBytesSent = 0;
			}

			if (ProgressDetails != null)
			{
				// Report the progress
				if (m_sender is AsyncDataSetPatcher)
				{
					string progressText = string.Format(CultureInfo.CurrentCulture, Properties.Resources.XBytesSent, m_totalBytesSent);
					ProgressDetails.Report(progressText);
				}
			}
		}

		/// <summary>
		/// Updates the progress details with activity that we know the progress proportion of.
		/// </summary>
		/// <param name="bytesSent">
		/// The number of bytes sent during the update.
		/// </param>
		private void UpdateProgress(int bytesSent)
		{
			m_totalBytesSent += bytesSent;
			// This method runs only when m_totalBytesToSend is above zero, so the division below
			// cannot be by zero.
			if (m_totalBytesSent > m_totalBytesToSend)
			{
				// If somehow we have sent more bytes than was total, don't exceed 100%
				AddLogEntry(Severity.Information, string.Format(CultureInfo.InvariantCulture, "Total bytes sent {0}, has exceeded total bytes to send {1}", m_totalBytesSent, m_totalBytesToSend));
				// Holding the count at the total keeps the reported proportion at 1.0 or below.
				m_totalBytesSent = m_totalBytesToSend;
			}
			else if (m_totalBytesSent < 0)
			{
				// m_totalBytesSent wrapped round on exceeding its maximum, but m_totalBytesToSend was larger than allowed
				// This shouldn't occur because the flash image was checked for size when it was added
				AddLogEntry(Severity.Information, string.Format(CultureInfo.InvariantCulture, "Total bytes sent {0} is negative", m_totalBytesSent));
				m_totalBytesSent = 0;
			}

			if (ProgressProportion != null)
			{
				// Report the proportion of the progress
				double proportion = (double)m_totalBytesSent / m_totalBytesToSend;
				ProgressProportion.Report(proportion);
			}

			if (ProgressDetails != null)
			{
				// Report the details of the progress
				if (m_sender is AsyncDataSetPatcher)
				{
					string progressText;
					// Totals under 1 KiB are shown in bytes and larger ones in whole kilobytes
					// using integer division; for example 1,536 of 3,072 bytes shows as 1 of 3 KB.
					if (m_totalBytesToSend < 1024)
					{
						progressText = string.Format(CultureInfo.CurrentCulture, Properties.Resources.XOfYBytesSent, m_totalBytesSent, Math.Max(m_totalBytesToSend, 1));
					}
					else
					{
						progressText = string.Format(CultureInfo.CurrentCulture, Properties.Resources.XOfYKilobytesSent, m_totalBytesSent / 1024, m_totalBytesToSend / 1024);
					}
					ProgressDetails.Report(progressText);
				}
			}
		}

		/// <summary>
		/// Adds an entry to the current log source.
		/// </summary>
		/// <param name="severity">
		/// The severity.
		/// </param>
		/// <param name="logText">
		/// The log text.
		/// </param>
		private void AddLogEntry(Severity severity, string logText)
		{
			// Each entry is prefixed with the quoted device key, so logs from several devices can
			// be told apart.
			Log.Add(severity, s_logSource, "'{0}' {1}", m_deviceKey, logText);
		}
	}
}
