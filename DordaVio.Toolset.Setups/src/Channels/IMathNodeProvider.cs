using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Calibration;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents an interface for a class capable of providing a <see cref="MathNode" /> tree.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IMathNodeProvider
    {
        /// <summary>
        /// Gets the evaluation tree.
        /// </summary>
        /// <returns>The evaluation tree.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        MathNode GetEvaluationTree();

        /// <summary>
        /// Gets the key input for the algorithm. Only applicable for
        /// <see cref="IBaseMathChannel" /> (including <see cref="IMathChannel" />),
        /// <see cref="BitFieldEntry" />, and non-advanced <see cref="BitFieldChannel" />.
        /// </summary>
        /// <returns>The <see cref="ChannelKey" /> of the key input (never <c>null</c>).
        /// <see cref="ChannelKey.NoRate" /> indicates the <see cref="ChannelKey" /> was not found in the
        /// setup or was otherwise not appropriate for the object (such as the
        /// <see cref="MathChannelRateMode" /> is <see cref="MathChannelRateMode.FixedRate" />).</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        ChannelKey GetKeyInput();

        /// <summary>
        /// Gets a map of the <see cref="ChannelKey" />s required for the calculation and their rates.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        IDictionary<ChannelKey, Int32> ConsumedChannelsAndRates { get; }

        /// <summary>
        /// Occurs when information about inputs changes.
        /// </summary>
        event EventHandler InputInformationChanged;

        /// <summary>
        /// Determines whether this implementation must be evaluated on the system itself, or can be evaluated
        /// in the toolset.
        /// </summary>
        /// <returns><c>true</c> if this object must be evaluated on the system; otherwise <c>false</c>.</returns>
        Boolean MustBeEvaluatedOnSystem();

        /// <summary>
        /// Occurs when <see cref="MustBeEvaluatedOnSystem" /> would produce a different result than
        /// the last time <see cref="MustBeEvaluatedOnSystem" /> was called.
        /// </summary>
        event EventHandler MustBeEvaluatedOnSystemChanged;
    }
}
