using System;
using System.Threading;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.Send
{
	/// <summary>
	/// A send task to back up the device settings before sending.
	/// </summary>
	[Serializable]
	internal class BackupSettingsSendTask : MarshalByRefObject, INonCriticalSendTask
	{
		/// <summary>
		/// The callback to register allow cancel events with.
		/// </summary>
		private readonly ISendManagerCallback m_callback;

		/// <summary>
		/// Initialises a new instance of the <see cref="BackupSettingsSendTask"/> class using the specified callback.
		/// </summary>
		/// <param name="callback">
		/// The callback.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="callback"/> is <c>null</c>.
		/// </exception>
		public BackupSettingsSendTask(ISendManagerCallback callback)
		{
			if (callback == null)
			{
				throw new ArgumentNullException(nameof(callback));
			}

			m_callback = callback;
		}

		#region ISendTask Members

		/// <summary>
		/// Gets the phase of the evaluation the send operation performed by this <see cref="ISendTask"/> belongs to.
		/// </summary>
		public SendPhase SendPhase
		{
			get
			{
				return SendPhase.PreSend;
			}
		}

		/// <summary>
		/// Gets a brief description of the purpose of this <see cref="ISendTask"/>, this is used to create the status message.
		/// </summary>
		public string Description
		{
			get
			{
				return Properties.Resources.SendTaskDescription_BackingUpSettings;
			}
		}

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
			string warningMessage;
			// The warning message and result are discarded: a failed backup never stops Execute.
			TryExecute(cancellationToken, deviceConnectionStatus, parameters, out warningMessage);
		}

		#endregion ISendTask Members

		#region INonCriticalSendTask Members

		/// <summary>
		/// Try to execute the send task.
		/// </summary>
		/// <param name="cancellationToken">
		/// A token allowing the task to detect cancellation requests.
		/// </param>
		/// <param name="deviceConnectionStatus">
		/// The device connection status.
		/// </param>
		/// <param name="parameters">
		/// The parameters defining the device configuration under test.
		/// </param>
		/// <param name="warningMessage">
		/// A warning message if the task can not complete, users will see the message is not critical.
		/// </param>
		/// <returns>
		/// <c>true</c> if the task was executed; otherwise <c>false</c>.
		/// </returns>
		public bool TryExecute(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters, out string warningMessage)
		{
			// The cancellation token's wait handle is passed on so the backup wait can end as soon
			// as the send is cancelled.
			return m_callback.OnBackupSettings(cancellationToken.WaitHandle, out warningMessage);
		}

		/// <summary>
		/// Called on completion of this <see cref="INonCriticalSendTask"/>.
		/// </summary>
		/// <param name="sendSucceeded">
		/// Whether the send part of the operation (if any) succeeded.
		/// </param>
		public void OnSendCompleted(bool sendSucceeded)
		{
			// We can delete the settings backup after the send if it was OK.
			if (sendSucceeded)
			{
				// The backup is kept whenever the send fails, so the previous settings can still
				// be restored.
				m_callback.OnDeleteSettingsBackup();
			}
		}

		#endregion INonCriticalSendTask Members
	}
}
