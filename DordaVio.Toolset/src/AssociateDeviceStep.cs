using System.ComponentModel;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents a possible step in the associate device operation
    /// </summary>
    public enum AssociateDeviceStep
    {
        /// <summary>
        /// The tool is initializing with connected device information
        /// </summary>
        [Description("Initializing...")]
        Initializing = 0,

        /// <summary>
        /// The device is being associated
        /// </summary>
        [Description("Associating device...")]
        AssociatingDevice,

        /// <summary>
        /// The device has been associated successfully
        /// </summary>
        [Description("Association complete")]
        Completed,

        /// <summary>
        /// The association failed
        /// </summary>
        [Description("Association failed")]
        Error,

        /// <summary>
        /// The association did not complete within a reasonable amount of time
        /// </summary>
        [Description("Association process did not respond.")]
        TimedOut
    }
}
