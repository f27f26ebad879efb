using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// Arguments for an <see cref="InformationDecode"/> for use when defining an <see cref="Event"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class StringInformationDecodeArgument : InformationDecodeArgument
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InformationDecodeArgument"/> class for strings.
        /// </summary>
        /// <param name="start">
        /// The byte start position in the information data for the decode.
        /// </param>
        /// <param name="length">
        /// The length of the value in the decoded information data.
        /// </param>
        public StringInformationDecodeArgument(Int32 start, Int32 length)
            : base(start)
        {
            // The length is not checked here. A length of zero, or one that runs past the 32-byte
            // payload, is rejected when the decode is created.
            Length = length;
        }

        /// <summary>
        /// Gets the length of the decoded string in the information data.
        /// </summary>
        public Int32 Length { get; private set; }
    }
}
