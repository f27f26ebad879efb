using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Represents a send task that can produce recoverable and non-critical warnings.
    /// </summary>
    public interface INonCriticalSendTask : ISendTask
    {
        /// <summary>
        /// Specifies to attempt execution of the send task.
        /// </summary>
        /// <param name="cancellationToken">
        /// A cancellation token that may be used to cancel the execution of this task.
        /// </param>
        /// <param name="deviceConnectionStatus">
        /// The result of opening the device associated with running this send task (or null
        /// if no device connection was requested).
        /// </param>
        /// <param name="parameters">
        /// The device context associated with this send request.
        /// </param>
        /// <param name="warningMessage">
        /// Receives a non-critical warning message (or null if there were no errors when performting the task).
        /// </param>
        /// <returns>
        /// True if the task was performed successfully; false otherwise.
        /// </returns>
        bool TryExecute(System.Threading.CancellationToken cancellationToken,
                        DeviceConnectionStatus deviceConnectionStatus,
                        MetadataDeviceContextParameters parameters,
                        out string warningMessage);
    }
}
