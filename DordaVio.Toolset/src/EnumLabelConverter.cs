using System;
using System.Globalization;
using System.Reflection;
using System.Windows;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Converts an enumeration value to its label: the string "&lt;EnumName&gt;_&lt;MemberName&gt;" of the
    /// resource class that the enumeration names with <see cref="EnumResourceManagerForLabelsAttribute"/>.
    /// Its users call <see cref="Convert"/> and <see cref="Format"/> in code (no binding uses it), so it does not
    /// implement System.Windows.Data.IValueConverter, whose assembly is not there where the setups run without WPF.
    /// </summary>
    public class EnumLabelConverter
    {
        /// <summary>
        /// Gets or sets the enumeration type whose values are converted.
        /// </summary>
        public Type EnumType { get; set; }

        /// <summary>
        /// Gets the label of the value, or <see cref="DependencyProperty.UnsetValue"/> when the value is
        /// not of the enumeration or its resources hold no label for it.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Type enumType = EnumType ?? value?.GetType();
            if (value == null || enumType == null || !enumType.IsEnum)
                return DependencyProperty.UnsetValue;

            if (value.GetType() != enumType)
            {
                if (value is Enum || !(value is IConvertible))
                    return DependencyProperty.UnsetValue;
                value = Enum.ToObject(enumType, value);
            }

            return GetLabel((Enum)value, culture) ?? DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the label of the value in the current UI culture, or the member's name when there is none.
        /// </summary>
        public static string Format(Enum value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            return GetLabel(value, CultureInfo.CurrentUICulture) ?? value.ToString();
        }

        private static string GetLabel(Enum value, CultureInfo culture)
        {
            var attribute = value.GetType().GetCustomAttribute<EnumResourceManagerForLabelsAttribute>();
            return attribute?.ResourceManager?.GetString(value.GetType().Name + "_" + value, culture);
        }
    }
}
