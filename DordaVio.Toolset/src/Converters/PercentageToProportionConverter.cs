namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// A converter interface for Switching between percent and proportion.
    /// </summary>
    public class PercentageToProportionConverter : IValueConverter
    {
        /// <summary>
        /// Converts the value.
        /// </summary>
        /// <returns>
        /// The <paramref name="value"/> divided by 100 so 100% = 1.0
        /// </returns>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object result = null;

            // Both directions require a double value and a double target; anything else returns
            // null, which the binding treats as the null value.
            if ((value is double) && (targetType == typeof(double)))
            {
                // 50.0 becomes 0.5.
                result = (double)value / 100.0;
            }

            return result;
        }

        /// <summary>
        /// Converts the <paramref name="value"/> back.
        /// </summary>
        /// <returns>
        /// The <paramref name="value"/> multiplied by 100 so 1.0 = 100%
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object result = null;

            if ((value is double) && (targetType == typeof(double)))
            {
                // 0.25 becomes 25.0.
                result = (double)value * 100.0;
            }

            return result;
        }
    }
}
