using System.ComponentModel;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents a possible step in the reset device operation
    /// </summary>
    [EnumResourceManagerForLabels(typeof(Properties.Resources))]
    public enum ResetDeviceStep
    {
        /// <summary>
        /// The tool is initializing with connected device information
        /// </summary>
        [Description("Initializing...")]
        Initializing = 0,

        /// <summary>
        /// The device is being reset
        /// </summary>
        [Description("Resetting device...")]
        ResettingDevice,

        /// <summary>
        /// The device has been reset successfully
        /// </summary>
        [Description("Reset complete")]
        Completed,

        /// <summary>
        /// The reset operation failed
        /// </summary>
        [Description("Reset failed")]
        Error,

        /// <summary>
        /// The reset operation did not complete within a reasonable amount of time
        /// </summary>
        [Description("Reset process did not respond.")]
        TimedOut
    }
}
