using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The numeric data types of channels and stored values. The numeric values are stored in
    /// setup and data set files, so members keep their values.
    /// </summary>
    public enum DataType
    {
        /// <summary>Unsigned 8 bit integer.</summary>
        U8 = 0,
        /// <summary>Signed 8 bit integer.</summary>
        S8 = 1,
        /// <summary>Unsigned 16 bit integer.</summary>
        U16 = 2,
        /// <summary>Signed 16 bit integer.</summary>
        S16 = 3,
        /// <summary>Unsigned 32 bit integer.</summary>
        U32 = 4,
        /// <summary>Signed 32 bit integer.</summary>
        S32 = 5,
        /// <summary>32 bit floating point.</summary>
        F32 = 6,
        /// <summary>64 bit floating point.</summary>
        F64 = 7,
    }

    /// <summary>
    /// Properties of <see cref="DataType"/> values.
    /// </summary>
    public static class DataTypeExtensions
    {
        /// <summary>
        /// Gets the size of a value of the type in bytes.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is not a defined data type.</exception>
        public static int Size(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.U8:
                case DataType.S8:
                    return 1;
                case DataType.U16:
                case DataType.S16:
                    return 2;
                case DataType.U32:
                case DataType.S32:
                case DataType.F32:
                    return 4;
                case DataType.F64:
                    return 8;
                default:
                    throw new ArgumentOutOfRangeException("dataType", dataType, "Unknown data type.");
            }
        }

        /// <summary>
        /// Gets the size of a value of the type in bits.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is not a defined data type.</exception>
        public static int SizeInBits(this DataType dataType)
        {
            return dataType.Size() * 8;
        }

        /// <summary>
        /// Tells whether the type holds negative values: the signed integers and the floating
        /// point types.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is not a defined data type.</exception>
        public static bool IsSigned(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.U8:
                case DataType.U16:
                case DataType.U32:
                    return false;
                case DataType.S8:
                case DataType.S16:
                case DataType.S32:
                case DataType.F32:
                case DataType.F64:
                    return true;
                default:
                    throw new ArgumentOutOfRangeException("dataType", dataType, "Unknown data type.");
            }
        }

        /// <summary>
        /// Tells whether the type is a floating point type.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is not a defined data type.</exception>
        public static bool IsFloatingPoint(this DataType dataType)
        {
            // Size throws for an undefined value.
            dataType.Size();
            return dataType == DataType.F32 || dataType == DataType.F64;
        }

        /// <summary>
        /// Gets the smallest value the type holds.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is not a defined data type.</exception>
        public static double MinValue(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.U8:
                case DataType.U16:
                case DataType.U32:
                    return 0;
                case DataType.S8:
                    return SByte.MinValue;
                case DataType.S16:
                    return Int16.MinValue;
                case DataType.S32:
                    return Int32.MinValue;
                case DataType.F32:
                    return Single.MinValue;
                case DataType.F64:
                    return Double.MinValue;
                default:
                    throw new ArgumentOutOfRangeException("dataType", dataType, "Unknown data type.");
            }
        }

        /// <summary>
        /// Gets the largest value the type holds.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is not a defined data type.</exception>
        public static double MaxValue(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.U8:
                    return Byte.MaxValue;
                case DataType.S8:
                    return SByte.MaxValue;
                case DataType.U16:
                    return UInt16.MaxValue;
                case DataType.S16:
                    return Int16.MaxValue;
                case DataType.U32:
                    return UInt32.MaxValue;
                case DataType.S32:
                    return Int32.MaxValue;
                case DataType.F32:
                    return Single.MaxValue;
                case DataType.F64:
                    return Double.MaxValue;
                default:
                    throw new ArgumentOutOfRangeException("dataType", dataType, "Unknown data type.");
            }
        }

        /// <summary>
        /// Gets the label of the type as written in reports, e.g. "Unsigned 16 bit".
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is not a defined data type.</exception>
        public static string Format(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.U8:
                    return "Unsigned 8 bit";
                case DataType.S8:
                    return "Signed 8 bit";
                case DataType.U16:
                    return "Unsigned 16 bit";
                case DataType.S16:
                    return "Signed 16 bit";
                case DataType.U32:
                    return "Unsigned 32 bit";
                case DataType.S32:
                    return "Signed 32 bit";
                case DataType.F32:
                    return "32 bit float";
                case DataType.F64:
                    return "64 bit float";
                default:
                    throw new ArgumentOutOfRangeException("dataType", dataType, "Unknown data type.");
            }
        }

        /// <summary>
        /// Gets the data type that the data access layer (DordaVio.DataAccess) takes for this type.
        /// Both layers share this one enumeration, so the value is returned as it is.
        /// </summary>
        public static DataType ToDataAccessDataType(this DataType dataType)
        {
            return dataType;
        }
    }
}
