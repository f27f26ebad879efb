namespace DordaVio.Toolset.Setups.Nodes
{
    /// <summary>
    /// Represents the module for creating <see cref="SetupOptionsNode"/>s.
    /// </summary>
    public class SetupOptionsModule : DeviceModule
    {
        /// <summary>
        /// Creates an instance of the <see cref="SetupNode"/> owned by this instance.
        /// </summary>
        /// <returns>The newly created instance of the <see cref="SetupNode"/> owned by the module.</returns>
        public override SetupNode Create()
        {
            // Each call returns a new node, so no node instance is shared between setups.
            return new SetupOptionsNode();
        }
    }
}
