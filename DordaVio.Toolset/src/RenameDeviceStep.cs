using System.ComponentModel;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents a possible step in the rename device operation
    /// </summary>
    [EnumResourceManagerForLabels(typeof(Properties.Resources))]
    public enum RenameDeviceStep
    {
        /// <summary>
        /// The tool is initializing with connected device information
        /// </summary>
        [Description("Initializing...")]
        Initializing = 0,

        /// <summary>
        /// The device is being renamed
        /// </summary>
        [Description("Renaming device...")]
        RenamingDevice,

        /// <summary>
        /// The device has been renamed successfully
        /// </summary>
        [Description("Rename complete")]
        Completed,

        /// <summary>
        /// The rename operation failed
        /// </summary>
        [Description("Rename failed")]
        Error,

        /// <summary>
        /// The rename operation did not complete within a reasonable amount of time
        /// </summary>
        [Description("Rename process did not respond.")]
        TimedOut
    }
}
