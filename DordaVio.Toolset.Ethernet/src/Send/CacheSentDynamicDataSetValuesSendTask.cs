using System;
using System.Threading;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.Send
{
	/// <summary>
	/// A send task to cache the sent dynamic data set values to the Evaluation database's Device Context Dynamic DataSet Values table.
	/// </summary>
	[Serializable]
	internal class CacheSentDynamicDataSetValuesSendTask : MarshalByRefObject, ISendTask
	{
		/// <summary>
		/// The callback to send notification of the dynamic data set values to send.
		/// </summary>
		private readonly ISendManagerCallback m_callback;

		/// <summary>
		/// Initialises a new instance of the <see cref="CacheSentDynamicDataSetValuesSendTask"/> class using the specified callback.
		/// </summary>
		/// <param name="callback">
		/// The callback.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="callback"/> is <c>null</c>.
		/// </exception>
		public CacheSentDynamicDataSetValuesSendTask(ISendManagerCallback callback)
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
				return SendPhase.Send;
			}
		}

		/// <summary>
		/// Gets a brief description of the purpose of this <see cref="ISendTask"/>, this is used to create the status message.
		/// </summary>
		public string Description
		{
			get
			{
				return Properties.Resources.SendTaskDescription_CachingSentDynamicDataSetValues;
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
			// The call is delegated to the manager callback; this task holds no data of its own.
			m_callback.OnCacheSentDynamicDataSetValues();
		}

		#endregion ISendTask Members
	}
}
