namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Converts a number and a number of decimal places to a string.
    /// </summary>
    public class NumberToTextConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts multiple binding source properties to a value to display in the user interface.
        /// </summary>
        /// <param name="values">The source values produced by the binding sources.</param>
        /// <param name="targetType">The type of the value the binding is trying to set.</param>
        /// <param name="parameter">The parameter to use in the converter.</param>
        /// <param name="culture">The culture information.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// A return value of <see cref="System.Windows.DependencyProperty.UnsetValue"/> indicates that the converter did not produce a value,
        /// and that the binding will use the <see cref="System.Windows.Data.BindingBase.FallbackValue"/> if it is available, or else
        /// will use the default value.
        /// A return value of <see cref="System.Windows.Data.Binding.DoNothing"/> indicates that the binding takes no action.
        /// </returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            // DoNothing leaves the target unchanged whenever the inputs are the wrong types, NaN
            // or a negative place count.
            object result = Binding.DoNothing;

            if (values.Length == 2)
            {
                // The type tests are exact, so a float value or a long place count is ignored
                // rather than converted.
                if ((values[0] != null) && (values[0] is double) && (values[1] != null) && (values[1] is int))
                {
                    double doubleValue = (double)values[0];
                    int numberOfDecimalPlaces = (int)values[1];
                    if (!double.IsNaN(doubleValue) && (numberOfDecimalPlaces >= 0))
                    {
                        // The format string is built invariantly but the number uses the binding
                        // culture, so 1234.5 with 2 places gives "1,234.50" under en-US.
                        result = doubleValue.ToString(string.Format(CultureInfo.InvariantCulture, "N{0}", numberOfDecimalPlaces), culture);
                    }
                }
            }
            else
            {
                throw new ArgumentException("NumbertoTextConverter requires a value and a number of decimal places.", "values");
            }

            return result;
        }

        /// <summary>
        /// Converts a UI value back into multiple source property values.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetTypes">The array of types to convert to. The array length indicates the number and types of values that are suggested for the method to return.</param>
        /// <param name="parameter">The parameter to use in the converter.</param>
        /// <param name="culture">The culture information.</param>
        /// <returns>
        /// An array of values that have been converted from the target value back to the source values.
        /// </returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            if (targetTypes == null)
            {
                throw new ArgumentNullException("targetTypes");
            }

            string stringValue = value as string;
            if (!string.IsNullOrEmpty(stringValue))
            {
                double doubleValue;
                // Parsing uses CurrentCulture with AllowThousands, so the "1,234.50" that Convert
                // produced parses back; a binding culture that differs from CurrentCulture would
                // not round-trip.
                if (double.TryParse(stringValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out doubleValue))
                {
                    // Only the number is written back; the decimal-places source is always left
                    // untouched.
                    return new object[] { doubleValue, Binding.DoNothing };
                }
                else
                {
                    // Unparseable text is pushed back as NaN, which Convert then refuses to
                    // display.
                    return new object[] { double.NaN, Binding.DoNothing };
                }
            }

            // Empty text produces no value for the number source.
            return new object[] { DependencyProperty.UnsetValue, Binding.DoNothing };
        }
    }
}
