using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents an interface for a math channel that can be used with <see cref="IMathNodeProvider" />
    /// either directly or with a derived type (such as <see cref="BitFieldMathChannelEntry" />).
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IBaseMathChannel : IChannel, IMathNodeProvider, INameable
    {
        /// <summary>
        /// Gets the <see cref="ChannelKey" />s for consumed channels.
        /// </summary>
        IEnumerable<ChannelKey> ConsumedChannels { get; }

        /// <summary>
        /// Gets the channel inputs.
        /// </summary>
        ChannelMathInputDataCollection ChannelInputs { get; }

        /// <summary>
        /// Gets the constant inputs.
        /// </summary>
        ConstantMathInputDataCollection ConstantInputs { get; }

        /// <summary>
        /// Gets the lookup table inputs.
        /// </summary>
        LookupTableMathInputDataCollection LookupTableInputs { get; }

        /// <summary>
        /// Gets the outputted channel name.
        /// </summary>
        /// <returns>The outputted channel name.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        String GetChannelName();

        /// <summary>
        /// Gets or sets the output <see cref="Unit" />.
        /// </summary>
        Unit OutputUnit { get; set; }

        /// <summary>
        /// Occurs when <see cref="OutputUnit" /> is changed.
        /// </summary>
        event EventHandler OutputUnitChanged;
    }
}
