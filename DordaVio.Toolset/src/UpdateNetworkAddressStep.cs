using System.ComponentModel;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents a possible step in the network address update operation
    /// </summary>
    [EnumResourceManagerForLabels(typeof(Properties.Resources))]
    public enum UpdateNetworkAddressStep
    {
        /// <summary>
        /// The tool is initializing with connected device information
        /// </summary>
        [Description("Initializing...")]
        Initializing = 0,

        /// <summary>
        /// The network address is being updated
        /// </summary>
        [Description("Updating network address...")]
        UpdatingNetworkAddress,

        /// <summary>
        /// The network address has been updated successfully
        /// </summary>
        [Description("Update complete")]
        Completed,

        /// <summary>
        /// The network address update failed
        /// </summary>
        [Description("Update failed")]
        Error,

        /// <summary>
        /// The network address update did not complete within a reasonable amount of time
        /// </summary>
        [Description("Update process did not respond.")]
        TimedOut
    }
}
