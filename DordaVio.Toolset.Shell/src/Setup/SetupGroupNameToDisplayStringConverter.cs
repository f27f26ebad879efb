using DordaVio.Toolset.Setups;
using System;
using System.Globalization;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Converter to convert a setup group name to a display string.
    /// </summary>
    sealed class SetupGroupNameToDisplayStringConverter : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetupGroupNameToDisplayStringConverter"/> class.
        /// </summary>
        public SetupGroupNameToDisplayStringConverter()
        {
        }
        static readonly EnumLabelConverter s_enumLabelConverter = new EnumLabelConverter { EnumType = typeof(StandardSetupGroup) };

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value.If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object result = value;
            // Known group enums get their display labels. DateTime groups are upload weeks. Any
            // other value, such as a project name, passes through unchanged.
            if (value is StandardSetupGroup)
            {
                result = s_enumLabelConverter.Convert(value, targetType, parameter, culture);
            }
            else if (value is DateTime)
            {
                DateTime lastUploadDate = (DateTime)value;
                // Uses the current thread culture's short date, not the converter's culture
                // argument. For example, 3 June gives "W/C 03/06/2024" under en-GB.
                result = "W/C " + lastUploadDate.ToShortDateString();
            }
            return result;
        }

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value.If the method returns null, the valid null value is used.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Used only for one-way display, so converting back is not supported.
            throw new NotImplementedException();
        }
    }
}
