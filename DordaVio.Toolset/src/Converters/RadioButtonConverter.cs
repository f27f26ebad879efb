namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Converter to convert the RadioButton IsChecked property into a property of any datatype.
    /// </summary>
    public class RadioButtonConverter : IValueConverter
    {
        #region Methods

        /// <summary>
        /// Converts the specified value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>The value.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Checked when value equals the parameter, directly or by its text representation.
            return object.Equals(value, parameter) ||
                string.Equals(System.Convert.ToString(value, CultureInfo.InvariantCulture), System.Convert.ToString(parameter, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts the specified value back.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>The value.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecking yields UnsetValue so only the newly checked button writes its parameter
            // back to the source.
            if (!System.Convert.ToBoolean(value, CultureInfo.CurrentCulture))
            {
                return DependencyProperty.UnsetValue;
            }
            else
            {
                return parameter;
            }
        }

        #endregion Methods
    }
}
