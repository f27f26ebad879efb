using System;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// Interface for <see cref="LedConfigurationNode"/> nodes.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface ILedConfigurationNode : IPersistableSetupNode, IImportable
    {
        /// <summary>
        /// Gets a collection of <see cref="LedConfiguration"/> that belongs to this node.
        /// </summary>
        LedConfigurationCollection Configurations { get; }

        /// <summary>
        /// Adds a <see cref="LedConfiguration"/> to the collection.
        /// </summary>
        /// <param name="clusterCategory">The LED cluster category.</param>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId="AddLed")]
        void AddLedConfiguration(Guid clusterCategory);

        /// <summary>
        /// Removes a <see cref="LedConfiguration"/> from the collection.
        /// </summary>
        /// <param name="configuration">The LED configuration to remove.</param>
        void RemoveLedConfiguration(LedConfiguration configuration);
    }
}
