using System;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an implementation that has a <see cref="ChannelKey" /> input.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasKeyInput
    {
        /// <summary>
        /// Gets or sets the input key.
        /// </summary>
        ChannelKey KeyInput { get; set; }

        /// <summary>
        /// Occurs when <see cref="KeyInput" /> is changed.
        /// </summary>
        event EventHandler KeyInputChanged;
    }
}
