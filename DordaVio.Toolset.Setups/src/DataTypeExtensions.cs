/*
 * Maps each of the eight DataType members to the System.TypeCode of the matching CLR numeric type,
 * and throws for any other value.
 */
using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Provides extensions for <see cref="DataType"/> instances.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public static class DataTypeExtensions
    {
        /// <summary>
        /// For example, DataType.U8 maps to TypeCode.Byte, S8 maps to SByte and F64 maps to Double.
        /// </summary>
        public static TypeCode AsTypeCode(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.F32:
                    return TypeCode.Single;
                case DataType.F64:
                    return TypeCode.Double;
                case DataType.S16:
                    return TypeCode.Int16;
                case DataType.S32:
                    return TypeCode.Int32;
                case DataType.S8:
                    return TypeCode.SByte;
                case DataType.U16:
                    return TypeCode.UInt16;
                case DataType.U32:
                    return TypeCode.UInt32;
                case DataType.U8:
                    return TypeCode.Byte;
                default:
                    // Any value outside the eight cases, including an integer cast to DataType,
                    // throws, and its numeric value is passed along in the exception.
                    throw new DordaVio.UnexpectedEnumValueException("dataType", (int)dataType, typeof(DataType));
            }
        }
    }
}
