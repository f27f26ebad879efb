using System;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Formats enumeration values for the comparison renderers: the label the enumeration's resources give a value.
    /// </summary>
    internal static class EnumFormatExtensions
    {
        /// <summary>Gets the display label of an enumeration value.</summary>
        public static string Format(this Enum value)
        {
            return value == null ? string.Empty : EnumLabelConverter.Format(value);
        }
    }
}
