namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Convert between numbers and hex strings.
    /// </summary>
    public class HexNumberToStringConverter : IValueConverter
    {
        /// <summary>
        /// Converts the specified value.
        /// </summary>
        /// <param name="value">The value to be converted.</param>
        /// <param name="targetType">    Must be Assignable from string.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>Number value as string in Hex.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // The target must accept a string, e.g. string or object.
            if (!targetType.IsAssignableFrom(typeof(string)))
            {
                throw new ArgumentException("targetType must be assignable from a string", "targetType");
            }

            // "X" only applies to integral types; 255 gives "0xFF", while other types such as
            // double fail in formatting.
            return string.Format(CultureInfo.InvariantCulture, "0x{0:X}", value);
        }

        /// <summary>
        /// Converts the specified value back.
        /// </summary>
        /// <param name="value">The value to be converted.  Must be or equal a numeric type.
        ///     null is allowed and results in a null result.</param>
        /// <param name="targetType">   Type of the target.  Must be a integer type.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A number of the target type or a null object.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            string sValue = value as string;
            if (sValue == null)
            {
                throw new ArgumentException("value must be a string", "value");
            }

            object result = null;
            ulong ulResult = 0;

            if (!string.IsNullOrEmpty(sValue))
            {
                // The "0x" prefix is case sensitive, so "0X1F" is parsed as decimal and fails to
                // zero.
                if (sValue.StartsWith("0x", StringComparison.Ordinal))
                {
                    // Hex
                    if (!ulong.TryParse(sValue.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulResult))
                    {
                        ulResult = 0;
                    }
                }
                else if (sValue.StartsWith("-", StringComparison.Ordinal))
                {
                    long lConvert;
                    if (long.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out lConvert))
                    {
                        // Negative input is kept as its two's complement bit pattern, so -1
                        // becomes 0xFFFFFFFFFFFFFFFF and casts back to -1 for any signed target.
                        ulResult = (ulong)lConvert;
                    }
                }
                else
                {
                    // Any unparseable text, including empty hex after "0x", yields zero rather
                    // than an error.
                    if (!ulong.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulResult))
                    {
                        ulResult = 0;
                    }
                }
            }

            // The casts are unchecked, so values too large for the target wrap: 0x1FF into a byte
            // gives 255.
            switch (Type.GetTypeCode(targetType))
            {
                case TypeCode.Byte:
                    result = (byte)ulResult;
                    break;
                case TypeCode.SByte:
                    result = (sbyte)ulResult;
                    break;
                case TypeCode.UInt16:
                    result = (ushort)ulResult;
                    break;
                case TypeCode.Int16:
                    result = (short)ulResult;
                    break;
                case TypeCode.UInt32:
                    result = (uint)ulResult;
                    break;
                case TypeCode.Int32:
                    result = (int)ulResult;
                    break;
                case TypeCode.UInt64:
                    result = ulResult;
                    break;
                case TypeCode.Int64:
                    result = (long)ulResult;
                    break;
                default:
                    throw new InvalidOperationException("Number type must be an integer type");
            }

            return result;
        }
    }
}
