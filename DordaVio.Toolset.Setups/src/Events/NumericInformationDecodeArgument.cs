using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// Arguments for an <see cref="InformationDecode"/> of numeric type for use when defining an <see cref="Event"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class NumericInformationDecodeArgument : InformationDecodeArgument
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NumericInformationDecodeArgument"/> class.
        /// </summary>
        /// <param name="start">
        /// The byte start position in the information data for the decode.
        /// </param>
        /// <param name="dataType">
        /// The <see cref="DataType"/> of the value.
        /// </param>
        public NumericInformationDecodeArgument(Int32 start, Toolset.DataType dataType)
            : base(start)
        {
            // The type is not checked here. When the decode is created, the type fixes its byte
            // length, and a type with no known width throws UnexpectedEnumValueException.
            DataType = dataType;
        }

        /// <summary>
        /// Gets the data type of the value in the information array.
        /// </summary>
        /// <value>The data type.</value>
        public DataType DataType { get; private set; }
    }
}
