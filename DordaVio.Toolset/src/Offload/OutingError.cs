

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// Labels for these values come from OffloadResources; a new member needs a matching resource
    /// entry or it will show no localized text.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(OffloadResources))]
    public enum OutingError
    {
        /// <summary>
        /// Failure Reason not set
        /// </summary>
        None = 0,

        /// <summary>
        /// The outing offload was cancelled by the user
        /// </summary>
        UserCanceled,

        /// <summary>
        /// The device file could not be read.
        /// </summary>
        DeviceFileReadError,

       /// <summary>
        /// The file could not be saved.
        /// </summary>
        WriteFailed,

       /// <summary>
        /// The file is missing key data components.
        /// </summary>
        InvalidDataError,
		
        /// <summary>
        /// The PFS File section of the CHP Header Data did not produce valid data
        /// </summary>
       PdsValidFileNameFailed ,

        /// <summary>
        /// The Offload directory could not be created or was protected.
        /// </summary>
        OffloadDirectoryCreationFailed,

        /// <summary>
        /// The offload could not find the outing on the device.
        /// </summary>
        OutingNoLongerPresent,

        /// <summary>
        /// An unknown error occurred while offloading the outing.
        /// </summary>
        OffloadError,

        /// <summary>
        /// A data access exception occurred during data access.
        /// </summary>
        DataAccessException,

        /// <summary>
        /// Path is too long for current system version
        /// </summary>
        PathTooLong,

        /// <summary>
        /// Summary file has unsize value or exceed maximum content size allowed
        /// </summary>
        SummaryFileIncorrect,

        /// <summary>
        /// Not connected to device.
        /// </summary>
        NotConnected,

        /// <summary>
        /// Data access is unauthorized for device.
        /// </summary>
        UnauthorizedAccess,

        /// <summary>
        /// There is an invalid channel definition in the event database
        /// </summary>
        InvalidChannelData,

        /// <summary>
        /// The offload was already corrupt on the device.
        /// </summary>
        CorruptOffload,

        /// <summary>
        /// One or more log data files are missing from the outing.
        /// </summary>
        MissingOrCorruptEventFile,

        /// <summary>
        /// Rates file is corrupted on device.
        /// </summary>
        CorruptRatesFile,

        /// <summary>
        /// Rates file is missing from device.
        /// </summary>
        MissingRatesFile,

        /// <summary>
        /// The logdata file is missing.
        /// </summary>
        MissingLogDataFile,

        /// <summary>
        /// The offload destination drive is not found.
        /// </summary>
        DriveNotFound,

        /// <summary>
        /// A secondary logger specified by the outing could not be found
        /// </summary>
        MissingSecondaryLogger,

        /// <summary>
        /// The secondary logger failed to provide outings
        /// </summary>
        SecondaryLoggerCantProvideOutings,

        /// <summary>
        /// A secondary logger does not have outings that are consistent
        /// with the primary's
        /// </summary>
        MissingSecondaryOuting,

        /// <summary>
        /// Not all event messages could be decoded
        /// </summary>
        NotAllEventMessagesDecoded,

        /// <summary>
        /// Deletion operation failed
        /// </summary>
        FailedToDeleteOuting
    }
}
