using System;
using System.Threading;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// A SendTask which reports its progress.
    /// </summary>
    /// <remarks>
    /// This adds fields to the basic SendTask for progress reporting. 
    /// </remarks>
    public class SendTaskWithProgress : ISendTask, IReportsProgress
    {
        /// <summary>
        /// Only the callback is required. The progress reporters are optional and are set through
        /// the properties.
        /// </summary>
        public SendTaskWithProgress(Action<CancellationToken, DeviceConnectionStatus, MetadataDeviceContextParameters, IProgress<double>, IProgress<String>> callback, SendPhase sendPhase, string description)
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

        /// <see cref="IReportsProgress.ProgressProportion" />
        public IProgress<double> ProgressProportion { get; set; }

        /// <see cref="IReportsProgress.ProgressDetails" />
        public IProgress<String> ProgressDetails { get; set; }

        /// <see cref="ISendTask.Execute"/>
        public void Execute(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            // These are the same argument rules as SendTask.Execute: the parameters are checked
            // before the callback runs, the status may be null and the token is left unchecked.
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            // The progress properties are read here, so they must be assigned before Execute. If
            // never set, they reach the callback as null, which the callback must tolerate.
            this.m_callback(cancellationToken, deviceConnectionStatus, parameters, ProgressProportion, ProgressDetails);
        }

        /// <summary>
        /// The delegate to execute to perform this task's action.
        /// </summary>
        private Action<CancellationToken, DeviceConnectionStatus, MetadataDeviceContextParameters, IProgress<double>, IProgress<String>> m_callback;
    }
}
