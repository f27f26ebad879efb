namespace DordaVio.Toolset.Setups.Alarms
{
    using System;

    /// <summary>
    /// Represents a DeviceModule that creates an AlarmsNode.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class AlarmsModule : DeviceModule
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmsModule" /> class.
        /// </summary>
        public AlarmsModule()
        {
        }

        #region Public Functions

        /// <summary>
        /// Creates a new <see cref="AlarmsNode" />.
        /// </summary>
        /// <returns>A new <see cref="AlarmsNode" /> instance.</returns>
        public override SetupNode Create()
        {
            // The new node inherits the module's favorite flag.
            return new AlarmsNode { IsFavorite = IsFavorite };
        }

        #endregion
    }
}
