using System;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents the rate mode of a math channel.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum MathChannelRateMode
    {
        /// <summary>
        /// Inherits the rate from the input key.
        /// </summary>
        KeyInput,

        /// <summary>
        /// The rate is calculated at the rate specified by the <see cref="IChannel.PreferredRate" /> property.
        /// The actual rate used is the highest rate supported by the code generation step that is
        /// less than or equal to the <see cref="IChannel.PreferredRate" />.
        /// </summary>
        FixedRate
    }
}
