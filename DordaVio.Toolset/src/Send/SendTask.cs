using System;
using System.Threading;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// A SendTask which calls a delegate to perform its action.
    /// </summary>
    /// <remarks>
    /// The constructor requires a delegate to execute for this instance. It can optionally be configured by callers
    /// by reading or writing the associated properties.
    /// </remarks>
    public class SendTask : ISendTask
    {
        /// <summary>
        /// Only the callback is required. The phase and description are stored unchecked, so
        /// Description can be null.
        /// </summary>
        public SendTask(Action<CancellationToken, DeviceConnectionStatus, MetadataDeviceContextParameters> callback, SendPhase sendPhase, string description)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            this.m_callback = callback;
            this.SendPhase = sendPhase;
            this.Description = description;
        }

        /// <see cref="ISendTask.SendPhase"/>
        public SendPhase SendPhase { get; private set; }

        /// <see cref="ISendTask.Description"/>
        public string Description { get; private set; }

        /// <see cref="ISendTask.Execute"/>
        public void Execute(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            // The parameters are checked before the callback, so callbacks may rely on them; the
            // status is null where the send requested no device connection, and the token is a
            // struct and needs no check.
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            // Exceptions thrown by the callback reach the caller of Execute unchanged.
            this.m_callback(cancellationToken, deviceConnectionStatus, parameters);
        }

        /// <summary>
        /// The delegate to execute to perform this task's action.
        /// </summary>
        private Action<CancellationToken, DeviceConnectionStatus, MetadataDeviceContextParameters> m_callback;
    }
}
