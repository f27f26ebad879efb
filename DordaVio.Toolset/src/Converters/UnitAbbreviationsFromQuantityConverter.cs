namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// A converter from a quantity enum to the possible measurement unit abbreviations that can be used with the quantity.
    /// </summary>
    public class UnitAbbreviationsFromQuantityConverter : IValueConverter
    {
        // Units database to test if the value is a valid Quantity
        private static readonly UnitsDatabase s_unitsDatabase = new UnitsDatabase();

        /// <summary>
        /// Converts the Quantity value into a collection of abbreviations of the applicable measurement units.
        /// </summary>
        /// <param name="value">The Quantity being converted.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>A collection of strings.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Quantity)
            {
                Quantity quantity = (Quantity)value;
                List<string> unitNames = new List<string>();
                // The list is rebuilt and sorted on every conversion; no caching is done here.
                foreach (Unit unit in s_unitsDatabase.Units(quantity))
                {
                    unitNames.Add(s_unitsDatabase.UnitAbbr(quantity, unit));
                }

                unitNames.Sort(StringComparer.Ordinal);
                return unitNames;
            }

            // Any value that is not a Quantity, including null, leaves the target unchanged.
            return Binding.DoNothing;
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
            throw new NotSupportedException();
        }
    }
}
