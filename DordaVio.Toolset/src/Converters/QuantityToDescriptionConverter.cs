namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    using DordaVio.Toolset;

    /// <summary>
    /// A binding converter to convert between Quantity enum values and localized description strings.
    /// </summary>
    public class QuantityToDescriptionConverter : IValueConverter
    {
        // Units database to test if the value is a valid Quantity
        private static readonly UnitsDatabase s_unitsDatabase = new UnitsDatabase();

        // Cached sorted quantity descriptions
        private static IEnumerable<string> s_quantityDescriptions;

        /// <summary>
        /// Gets a collection of all the unit quantity descriptions.
        /// Cached because it costs a lot in performance to calculate.
        /// </summary>
        /// <value>A collection of all the unit quantity descriptions.</value>
        public static IEnumerable<string> QuantityDescriptions
        {
            // The list is built on first access and reused; the static field is not locked, so
            // concurrent first calls may each build it.
            get
            {
                if (s_quantityDescriptions == null)
                {
                    List<string> quantityDescriptions = new List<string>();
                    foreach (Quantity quantity in s_unitsDatabase.Quantities())
                    {
                        quantityDescriptions.Add(s_unitsDatabase.QuantityDesc(quantity));
                    }

                    // Ordinal sorting keeps the order independent of the current culture.
                    quantityDescriptions.Sort(StringComparer.Ordinal);
                    s_quantityDescriptions = quantityDescriptions;
                }

                return s_quantityDescriptions;
            }
        }

        /// <summary>
        /// Converts the specified Quantity value to a resource string.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>The value.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a cast failure is absorbed; any exception QuantityDesc throws propagates to the
            // binding.
            try
            {
                // A null value fails the unboxing cast with NullReferenceException, which is not
                // caught here.
                return s_unitsDatabase.QuantityDesc((Quantity)value);
            }
            catch (InvalidCastException)
            {
                return Binding.DoNothing;
            }
        }

        /// <summary>
        /// Converts a UI value back into multiple source property values.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The parameter to use in the converter.</param>
        /// <param name="culture">A class that specifies how values are formatted for display in the UI.</param>
        /// <returns>The data value.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object convertedValue;

            string stringValue = value as string;
            // Empty or unrecognised text leaves the source unchanged instead of writing a default
            // quantity.
            if (!string.IsNullOrEmpty(stringValue))
            {
                Quantity quantity;
                if (s_unitsDatabase.QuantityFromDesc(stringValue, out quantity))
                {
                    convertedValue = quantity;
                }
                else
                {
                    convertedValue = Binding.DoNothing;
                }
            }
            else
            {
                convertedValue = Binding.DoNothing;
            }

            return convertedValue;
        }
    }
}
