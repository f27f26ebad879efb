using System.Collections.Generic;

using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Represents a send task that can produces multiple non-critical warnings on outings.
    /// </summary>
    public interface IMultipleWarningsNonCriticalSendTask : ISendTask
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
        /// <param name="warningMessages">
        /// Receives a collection of progressively more specific non-critical warning messages
        /// (or null if there were no errors when performting the task).
        /// </param>
        /// <returns>
        /// True if the task was performed successfully; false otherwise.
        /// </returns>
        bool TryExecute(System.Threading.CancellationToken cancellationToken,
                        DeviceConnectionStatus deviceConnectionStatus,
                        MetadataDeviceContextParameters parameters, 
                        out IEnumerable<string> warningMessages);

        /// <summary>
        /// Continuing to run when warnings are producded requires the user to override
        /// the default non-critical send behavior.
        /// </summary>
        bool ContinueWithWarningsRequiresOverride { get; }
    }
}
