using System.ComponentModel;

namespace DordaVio.Toolset.Actions
{
    /// <summary>
    /// Represents the state of a device cloning operation.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(DordaVio.Toolset.Properties.Resources))]
    public enum CloningState
    {
        /// <summary>
        /// The cloning operation is queued to be started by the cloner.
        /// </summary>
        [Description("Queued")]
        Queued = 0,
        /// <summary>
        /// The cloning operation is in progress.
        /// </summary>
        [Description("Processing")]
        Processing,
        /// <summary>
        /// The cloning operation has completed successfully.
        /// </summary>
        [Description("Complete")]
        Succeeded,
        /// <summary>
        /// The cloning operation has failed.
        /// </summary>
        [Description("Failed")]
        Failed
    }
}
