#region Using

using System.Collections.Generic;
using System.Collections.ObjectModel;

#endregion

namespace DordaVio.Toolset.Setups.Nodes
{
    /// <summary>
    ///   Represents a not editable configuration of an IConfigurableSetupNode of a setup.
    /// </summary>
    public sealed class SetupNodeLockingConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetupNodeLockingConfiguration" /> class.
        /// </summary>
        /// <param name="node"> The <see cref="SetupNode"/> owning this settings. </param>
        /// <param name="options">The options that should be part of the configuration.</param>
        internal SetupNodeLockingConfiguration(SetupNode node, IList<SetupNodeLockingOption> options)
        {
            Node = node;
            // The options are wrapped read-only so consumers cannot change the list, though the
            // wrapper still shows later changes made through the list passed in.
            LockingOptions = new ReadOnlyCollection<SetupNodeLockingOption>(options);
        }

        /// <summary>
        ///   Gets the node the configuration belongs to.
        /// </summary>
        public SetupNode Node { get; private set; }

        /// <summary>
        ///   Gets a set of lockable properties, that are part of the node the configuration describes.
        /// </summary>
        public IEnumerable<SetupNodeLockingOption> LockingOptions { get; private set; }
    }
}
