using DordaVio.Toolset;

namespace Qualefen.Chp.FirmwareUpdate
{
    /// <summary>
    /// Implementers raise ForceUpdateChanged when ForceUpdate changes, so bound views can follow
    /// the flag.
    /// </summary>
    public interface IForceFirmwareUpdate
    {
        /// <summary>
        /// When set, asks the update to go ahead regardless of what the update would otherwise
        /// check.
        /// </summary>
        bool ForceUpdate { get; set; }
        event System.EventHandler ForceUpdateChanged;
    }

    /// <summary>
    /// Defines steps in the process of updating CHP firmware.
    /// </summary>
    public enum UpdateFirmwareStep
    {
        /// <summary>
        /// Initialise the operation.
        /// </summary>
        BeforeInitialize,

        /// <summary>
        /// The devices are checking capabilities.
        /// </summary>
        CheckingDeviceCapabilities,

        /// <summary>
        /// Deleting setup is in progress.
        /// </summary>
        DeletingSetup,

        /// <summary>
        /// Preparing file for send.
        /// </summary>
        PreparingFileForSend,

        /// <summary>
        /// The CHP is waiting for a file request from the firmware update tool.
        /// </summary>
        WaitingForFileRequest,

        /// <summary>
        /// The file is being transferred.
        /// </summary>
        TransferringFile,

        /// <summary>
        /// Devices are programming themselves.
        /// </summary>
        WaitingForPostUpdateProgramming,

        /// <summary>
        /// The file version is being validated.
        /// </summary>
        ValidatingFileVersion,

        /// <summary>
        /// The update was completed.
        /// </summary>
        Completed,

        /// <summary>
        /// An error occurred while applying the update.
        /// </summary>
        Error,

        /// <summary>
        /// Operation timed out.
        /// </summary>
        TimedOut,

        /// <summary>
        /// Operation is finalizing.
        /// </summary>
        Finalizing,
    }

    /// <summary>
    /// Represents the possible states of a firmware update.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(Properties.Resources))]
    public enum DeviceComponentUpdateState
    {
        /// <summary>
        /// Update does not yet validate..
        /// </summary>
        Pending = 0,

        /// <summary>
        /// Update in progress..
        /// </summary>
        Updating = 1,

        /// <summary>
        /// Update succeeded.
        /// </summary>
        Completed = 2,

        /// <summary>
        /// Skipped because update not required..
        /// </summary>
        Skipped = 3,

        /// <summary>
        /// Update failed.
        /// </summary>
        Error = 4,

        /// <summary>
        /// Updated timed out..
        /// </summary>
        TimedOut = 5,
    }
}
