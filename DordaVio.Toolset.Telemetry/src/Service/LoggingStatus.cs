namespace DordaVio.Toolset.Telemetry.Service
{
    using DordaVio.Toolset.Telemetry.Properties;

    /// <summary>
    /// Logging Status.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(Resources))]
    public enum LoggingStatus
    {
        /// <summary>
        /// Disabled
        /// </summary>
        Disabled,

        /// <summary>
        /// Starting.
        /// </summary>
        Starting,

        /// <summary>
        /// Waiting for incoming telemetry data.
        /// </summary>
        AwaitingData,

        /// <summary>
        /// Logging.
        /// </summary>
        Logging,

        /// <summary>
        /// Actively updating log file with recent (non-cached) information.
        /// </summary>
        UpdatingFile,

        /// <summary>
        /// Busy stopping logging.
        /// </summary>
        Stopping,

        /// <summary>
        /// Completed logging session.
        /// </summary>
        Complete,

        /// <summary>
        /// Logging service isn't setup.
        /// </summary>
        NoSetup,

        /// <summary>
        /// Access is denied to the path provided.
        /// </summary>
        AccessDenied,

        /// <summary>
        /// The path contains invalid characters.
        /// </summary>
        PathContainsInvalidCharacters,

        /// <summary>
        /// The path provided was too long.
        /// </summary>
        PathTooLong,

        /// <summary>
        /// The directory that the file is to be created in doesn't exist.
        /// </summary>
        DestinationDirectoryDoesNotExist,

        /// <summary>
        /// The specified file already exists, delete it first.
        /// </summary>
        FileAlreadyExists,

        /// <summary>
        /// The path provided contains one or more invalid characters.
        /// </summary>
        InvalidPath,

        /// <summary>
        /// Failed to create the file, system restrictions, or access is denied.
        /// </summary>
        FailedToCreateFile,

        /// <summary>
        /// Another process is using this file.
        /// </summary>
        FileLocked
    }
}
