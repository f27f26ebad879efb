using System;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents an interface for a math channel.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IMathChannel : IBaseMathChannel, IHasDescription, IExportable, IHasGroup, IHasRate
    {
        /// <summary>
        /// Gets the transformation <see cref="EquationBasedFunction" />.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Function")]
        EquationBasedFunction Function { get; }

        /// <summary>
        /// Gets or sets the math channel's rate mode.
        /// </summary>
        MathChannelRateMode RateMode { get; set; }

        /// <summary>
        /// Occurs when <see cref="RateMode" /> is changed.
        /// </summary>
        event EventHandler RateModeChanged;

        /// <summary>
        /// Gets or sets the input channel's key.
        /// </summary>
        /// <remarks>
        /// Only useful when <see cref="RateMode" /> equals
        /// <see cref="Toolset.Setups.Channels.MathChannelRateMode.KeyInput" />.
        /// </remarks>
        ChannelKey KeyInput { get; set; }

        /// <summary>
        /// Occurs when <see cref="KeyInput" /> is changed.
        /// </summary>
        event EventHandler KeyInputChanged;
    }
}
