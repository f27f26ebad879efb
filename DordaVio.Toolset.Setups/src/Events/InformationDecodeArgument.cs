using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// Arguments for an <see cref="InformationDecode"/> for use when defining an <see cref="Event"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class InformationDecodeArgument
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InformationDecodeArgument"/> class.
        /// </summary>
        /// <param name="start">
        /// The byte start position in the information data for the decode.
        /// </param>
        protected InformationDecodeArgument(Int32 start)
        {
            // Start is not range-checked here; it is validated when an InformationDecode is
            // created from this argument.
            Start = start;
        }

        /// <summary>
        /// Gets the byte start position for the decode.
        /// </summary>
        public Int32 Start { get; private set; }
    }
}
