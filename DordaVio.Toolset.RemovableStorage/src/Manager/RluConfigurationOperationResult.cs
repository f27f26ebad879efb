namespace DordaVio.Toolset.RemovableStorage.Manager 
{
    /// <summary>
    /// Defines the Rlu Configuration Operation Result.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(ManagerResources))]
    public enum RluConfigurationOperationResult 
    {
        /// <summary>
        /// Defines a successful operation result.
        /// </summary>
        Success = 0,

        /// <summary>
        /// Defines an invalid number of arguments to execute the command.
        /// </summary>
        InvalidNumberOfArguments = -1,
        
        /// <summary>
        /// Defines an operation result for an invalid drive.
        /// </summary>
        InvalidDrive = -2,

        /// <summary>
        /// Defines an operation result for an invalid configuration.
        /// </summary>
        InvalidConfiguration = -3,

        /// <summary> 
        /// Defines an operation result for an I/O error.
        /// </summary>
        IOError = -4,

        /// <summary>
        /// Defines an operation result for error formatting the drive.
        /// </summary>
        FailedToFormatDrive = -5,

        /// <summary> 
        /// Defines an operation result for failed octa signature cleanup.
        /// </summary>
        FailedToCleanDrive  = -6, 

        /// <summary>
        /// Defines an operation result for error writing the configuration.
        /// </summary>
        FailedToWriteConfiguration = -7,

        /// <summary>
        /// Defines an operation result for a user cancel request.
        /// </summary>
        UserCanceled = -8,

        /// <summary>
        /// Defines that the storage device was not found.
        /// </summary>
        StorageDeviceNotFound = -9,

        /// <summary>
        /// Defines that the subfolder value is not valid.
        /// </summary>
        InvalidSubfolder = -10,

        /// <summary>
        /// Defines that the configuration file was not found.
        /// </summary>
        NoConfigurationFileFound = -11,
    }
}
