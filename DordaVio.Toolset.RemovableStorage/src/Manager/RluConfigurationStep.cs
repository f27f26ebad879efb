namespace DordaVio.Toolset.RemovableStorage.Manager
{
    /// <summary>
    /// Defines the steps for <see cref="RemovableStorageManager.ConfigureDevice"/> method.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(ManagerResources))]
    public enum RluConfigurationStep
    {
        /// <summary>
        /// Describes the cleaning process.
        /// </summary>
        CleaningDevice,

        /// <summary>
        /// Describes the configuration process.
        /// </summary>
        WritingConfiguration,

        /// <summary>
        /// Describes the validation process.
        /// </summary>
        Validating,

        /// <summary>
        /// Describes the completed state.
        /// </summary>
        Completed,

        /// <summary>
        /// Describes the error state.
        /// </summary>
        Error
    }
}
