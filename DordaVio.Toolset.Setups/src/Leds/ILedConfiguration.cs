using System;
using System.Collections.Generic;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// Interface for LED configurations.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface ILedConfiguration : IResource, IExportable
    {
        /// <summary>
        /// The channel names for functional testing.
        /// </summary>
        IEnumerable<string> ChannelNames { get; }

        /// <summary>
        /// Occurs when channel names have changed.
        /// </summary>
        event EventHandler ChannelNamesChanged;

        /// <summary>
        /// Gets the LED cluster category id.
        /// </summary>
        Guid ClusterCategory { get; }

        /// <summary>
        /// Gets the LED cluster info.
        /// </summary>
        LedClusterKey ClusterKey { get; }

        /// <summary>
        /// Gets a collection of <see cref="LedPattern"/>s that belong to this configuration.
        /// </summary>
        LedPatternCollection Patterns { get; }

        /// <summary>
        /// Occurs when the name has changed.
        /// </summary>
        event EventHandler NameChanged;
    }
}
