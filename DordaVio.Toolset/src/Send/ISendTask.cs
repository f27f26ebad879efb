using DordaVio.Toolset.Metadata;
using System.Threading;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Represents an action to perform in the overall hardware update process.
    /// </summary>
    public interface ISendTask
    {
        /// <summary>
        /// Gets the rule that this send task should be run.
        /// </summary>
        SendPhase SendPhase { get; }

        /// <summary>
        /// Gets the description of the actions performed by this task (does not include any specifics).
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Specifies to execute this task.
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
        void Execute(CancellationToken cancellationToken,
                     DeviceConnectionStatus deviceConnectionStatus,
                     MetadataDeviceContextParameters parameters);
    }
}
