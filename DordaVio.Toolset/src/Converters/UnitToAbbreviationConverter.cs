namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;

    /// <summary>
    /// A binding converter between a unit and its abbreviation, so that a unit is chosen from the
    /// abbreviations that <see cref="UnitAbbreviationsFromQuantityConverter"/> lists for a quantity.
    /// </summary>
    public class UnitToAbbreviationConverter : IValueConverter
    {
        private static readonly UnitsDatabase s_unitsDatabase = UnitsDatabase.Instance;

        /// <summary>
        /// Converts a unit to its abbreviation; null for <see cref="Unit.None"/>, which is a unit of
        /// no physical quantity.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Unit))
            {
                return Binding.DoNothing;
            }

            Unit unit = (Unit)value;
            Quantity quantity = s_unitsDatabase.Quantities().FirstOrDefault(q => s_unitsDatabase.Units(q).Contains(unit));
            return quantity != Quantity.None ? s_unitsDatabase.UnitAbbr(quantity, unit) : null;
        }

        /// <summary>
        /// Converts an abbreviation back to its unit; other text leaves the source unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Unit unit;
            return s_unitsDatabase.UnitFromUnitAbbr(value as string, out unit) ? (object)unit : Binding.DoNothing;
        }
    }
}
