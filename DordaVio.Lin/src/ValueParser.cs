/*
 * Turns text tokens into bytes, integers, doubles and versions, and reports any parse failure as
 * an LdfParseException that carries the given line number and the original exception as its inner
 * exception. Byte and integer tokens may be decimal or hex with a lowercase 0x prefix. Numbers use
 * the invariant culture, so the result does not depend on the machine's settings, while the error
 * text is formatted for the current culture.
 */
using System;
using System.Globalization;

namespace DordaVio.Lin
{
    internal static class ValueParser
    {
        /// <summary>
        /// Accepts 0 to 255: "0x1F" and "31" both give 31, while "256" or "0x100" overflow and are
        /// reported as invalid bytes.
        /// </summary>
        internal static byte ParseByte(int lineNumber, string value)
        {
            try
            {
                // Handle hex values
                if (value.StartsWith("0x", StringComparison.Ordinal))
                {
                    // Only the lowercase prefix is recognised, so "0X1F" falls to decimal parsing
                    // and fails; a bare "0x" leaves an empty string, which also fails as a format
                    // error.
                    return Byte.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }

                // Do normal parsing
                return Byte.Parse(value, CultureInfo.InvariantCulture);
            }
            catch (ArgumentException ex)
            {
                // All three catch blocks wrap their exception in the same message.
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidByteValue, value), lineNumber, ex);
            }
            catch (FormatException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidByteValue, value), lineNumber, ex);
            }
            catch (OverflowException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidByteValue, value), lineNumber, ex);
            }
        }

        internal static int ParseInt(int lineNumber, string value)
        {
            try
            {
                // Handle hex values
                if (value.StartsWith("0x", StringComparison.Ordinal))
                {
                    // Hex digits fill all 32 bits, so "0xFFFFFFFF" yields -1 instead of
                    // overflowing, whereas decimal "4294967295" overflows and is reported as an
                    // invalid integer.
                    return Int32.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }

                // Do normal parsing
                return Int32.Parse(value, CultureInfo.InvariantCulture);
            }
            catch (ArgumentException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidIntegerValue, value), lineNumber, ex);
            }
            catch (FormatException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidIntegerValue, value), lineNumber, ex);
            }
            catch (OverflowException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidIntegerValue, value), lineNumber, ex);
            }
        }

        internal static double ParseDouble(int lineNumber, string value)
        {
            try
            {
                // No hex form here; the default style allows exponents and thousands separators,
                // so "1e-3" gives 0.001 and "1,5" gives 15, because the invariant group separator
                // is a comma.
                return Double.Parse(value, CultureInfo.InvariantCulture);
            }
            catch (ArgumentException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidFloatValue, value), lineNumber, ex);
            }
            catch (FormatException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidFloatValue, value), lineNumber, ex);
            }
            catch (OverflowException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidFloatValue, value), lineNumber, ex);
            }
        }

        internal static Version ParseVersion(int lineNumber, string value)
        {
            try
            {
                // Needs two to four dot-separated non-negative integers, so "2.1" succeeds while
                // "2" or "2.1a" throws and is rethrown with the line number.
                return Version.Parse(value);
            }
            catch (ArgumentException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidVersionValue, value), lineNumber, ex);
            }
            catch (FormatException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidVersionValue, value), lineNumber, ex);
            }
            catch (OverflowException ex)
            {
                throw new LdfParseException(String.Format(CultureInfo.CurrentCulture, LdfResources.Error_XIsNotAValidVersionValue, value), lineNumber, ex);
            }
        }
    }
}
