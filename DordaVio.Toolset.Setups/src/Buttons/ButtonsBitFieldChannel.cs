using System;
using System.Collections.Generic;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Buttons
{
    using BitField = DordaVio.Toolset.Setups.Channels.BitField;

    /// <summary>
    /// Specialized bit field channel class for the Push Button Channels.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class ButtonsBitFieldChannel : BitFieldChannel
    {
        /// <summary>
        /// Init value of <see cref="IsProtected"/>.
        /// </summary>
        private readonly bool m_isProtected;

        /// <summary>
        /// Initializes a new instance of <see cref="ButtonsBitFieldChannel"/>.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="minRate">The min rate.</param>
        /// <param name="maxRate">The max rate.</param>
        /// <param name="fields">The fields of the button channel.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="isProtected">If sets to <c>true</c> the channel will not allow any of its bitfield to be modified.</param>
        public ButtonsBitFieldChannel(string name, int minRate, int maxRate, List<BitField> fields, DataType dataType, bool isProtected)
            : base(name, minRate, maxRate, fields, dataType)
        {
            // The base constructor always yields a fixed, non-diagnostic channel. This flag is the
            // only per-instance state this class adds.
            m_isProtected = isProtected;
        }

        /// <summary>
        /// Gets a value indicating whether this channel is protected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is protected; otherwise, <c>false</c>.
        /// </value>
        public override bool IsProtected
        {
            get
            {
                // This is set once at construction and never changes for the life of the channel.
                return m_isProtected;
            }
        }
    }
}
