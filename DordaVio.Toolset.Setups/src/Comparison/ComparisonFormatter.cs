namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.IO;
    using System;
    using System.Globalization;

    /// <summary>
    /// Methods used to format setup information for comparison.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class ComparisonFormatter
    {
        /// <summary>
        /// The number of Hertz in a kilohertz.
        /// </summary>
        private const int s_hertzInKilohertz = 1000;

        /// <summary>
        /// The number of bits in a kilobit.
        /// </summary>
        private const int s_bitsInKiloBit = 1000;
        
        /// <summary>
        /// The number of bits in a megabit.
        /// </summary>
        private const int s_bitsInMegaBit = 1000000;

        /// <summary>
        /// Formats the specified quantity and unit.
        /// </summary>
        /// <param name="quantity">The quantity.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="userUnit">The user unit.</param>
        /// <returns>
        /// A parsable string value for the quantity and unit.
        /// </returns>
        public static string Format(Quantity quantity, Unit unit, string userUnit)
        {
            // A unitless quantity has no database unit, so the free-text user unit is shown in its
            // place.
            return quantity == Quantity.None
                    ? userUnit
                    : UnitsDatabase.Instance.UnitAbbr(quantity, unit);
        }

        /// <summary>
        /// Formats the specified fixed unit value.
        /// </summary>
        /// <param name="value">The value to be formatted.</param>
        /// <param name="userUnit">The user unit.</param>
        /// <returns>
        /// A parsable string value for the value.
        /// </returns>
        public static string Format(FixedUnitValue value, string userUnit)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            string formattedValue;
            // A negative number of decimal places cannot form an "N" format string, so the Error
            // text is shown instead of throwing.
            if (value.DecimalPlaces >= 0)
            {
                // For example, 1234.5 with 2 decimal places gives "1,234.50" under an en-US
                // culture. The output depends on the current culture.
                formattedValue = value.Contents.ToString("N" + value.DecimalPlaces, CultureInfo.CurrentCulture);
            }
            else
            {
                formattedValue = ComparisonResources.Error;
            }

            // The unit is added for a real quantity, or for a unitless one when a user unit is
            // supplied, as the name overload does.
            if (value.Quantity != Quantity.None || !string.IsNullOrEmpty(userUnit))
            {
                formattedValue = string.Format(CultureInfo.CurrentCulture, "{0} {1}", formattedValue, Format(value.Quantity, value.Unit, userUnit));
            }

            return formattedValue;
        }

        /// <summary>
        /// Formats the specified fixed unit value.
        /// </summary>
        /// <param name="value">The value to be formatted.</param>
        /// <returns>
        /// A parsable string value for the value.
        /// </returns>
        public static string Format(FixedUnitValue value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // With an empty user unit, only a real quantity's unit is shown.
            return Format(value, string.Empty);
        }

        /// <summary>
        /// Formats the specified resource key.
        /// </summary>
        /// <param name="key">The key to be formatted.</param>
        /// <returns>
        /// A parsable string value for the resource key.
        /// </returns>
        public static string Format(ResourceKey key)
        {
            return key == null ? string.Empty : key.Name;
        }

        /// <summary>
        /// Formats the specified name, quantity and unit.
        /// </summary>
        /// <param name="key">The resource key.</param>
        /// <param name="quantity">The quantity.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="userUnit">The user unit.</param>
        /// <returns>
        /// A parsable string value for the name, quantity and unit.
        /// </returns>
        public static string Format(ResourceKey key, Quantity quantity, Unit unit, string userUnit)
        {
            return Format(key != null ? key.Name : string.Empty, quantity, unit, userUnit);
        }

        /// <summary>
        /// Formats the specified name, quantity, and unit.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="quantity">The quantity.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="userUnit">The user unit.</param>
        /// <returns>
        /// A parsable string value for the name and unit.
        /// </returns>
        public static string Format(string name, Quantity quantity, Unit unit, string userUnit)
        {
            string formattedString = null;
            // A unit is written whenever a real quantity or a user unit exists, even when the name
            // is empty. In that case the None text stands in, giving "\"None\" V" instead of a
            // bare unit.
            if (quantity != Quantity.None || !string.IsNullOrEmpty(userUnit))
            {
                if (string.IsNullOrEmpty(name))
                {
                    name = ComparisonResources.None;
                }

                formattedString = '\"' + name + "\" ";
                formattedString += Format(quantity, unit, userUnit);
            }
            else if (!string.IsNullOrEmpty(name))
            {
                formattedString = '\"' + name + '\"';
            }

            // This returns null when there is no unit and no name, not an empty string.
            return formattedString;
        }

        /// <summary>
        /// Formats the specified input value.
        /// </summary>
        /// <param name="rate">The rate.</param>
        /// <returns>
        /// A parsable string value for rate in Hertz or kilohertz.
        /// </returns>
        public static string FormatRate(int rate)
        {
            // Zero and negative rates are rejected, because a rate of zero has no meaning here.
            if (rate <= 0)
            {
                throw new ArgumentOutOfRangeException("rate", "Rate must be greater than 0");
            }

            string unit = ComparisonResources.Hz;

            // The division is integer division, so 1500 becomes "1kHz", not 1.5. Rates that differ
            // below 1000 Hz can render the same text.
            if (rate >= s_hertzInKilohertz)
            {
                unit = ComparisonResources.kHz;
                // Only two ranges exist. Values of one million and above still show in kHz, for
                // example 2000000 gives "2000kHz".
                rate = rate / s_hertzInKilohertz;
            }

            return string.Format(CultureInfo.CurrentCulture, "{0}{1}", rate, unit);
        }

        /// <summary>
        /// Formats the specified input value.
        /// </summary>
        /// <param name="rate">The rate.</param>
        /// <returns>
        /// A parsable string value for baud rate in bits/s, kilobits/s, or megabits/s.
        /// </returns>
        public static string FormatBaudRate(double rate)
        {
            if (rate <= 0)
            {
                throw new ArgumentOutOfRangeException("rate", "Rate must be greater than 0");
            }

            string unit = ComparisonResources.BitsPerSecond;

            // Convert to serial baud rate.
            if (rate >= s_bitsInMegaBit)
            {
                unit = ComparisonResources.MegabitsPerSecond;
                rate = rate / s_bitsInMegaBit;
            }
            else if (rate >= s_bitsInKiloBit)
            {
                unit = ComparisonResources.KilobitsPerSecond;
                rate = rate / s_bitsInKiloBit;
            }

            // The "0.##" format keeps at most two decimals and drops trailing zeros. For example,
            // 9600 gives "9.6kb/s".
            return string.Format(CultureInfo.CurrentCulture, "{0:0.##}{1}", rate, unit);
        }

        /// <summary>
        /// Formats the specified port and baud rate.
        /// </summary>
        /// <param name="portKey">The port key.</param>
        /// <param name="baudRate">The baud rate.</param>
        /// <returns>A formatted string combining port and baud rate.</returns>
        public static string FormatPortAndBaudRate(ResourceKey portKey, int baudRate)
        {
            // A missing port is shown as the quoted None text, so the line still appears for
            // comparison.
            string name = string.Format(CultureInfo.CurrentCulture, "\"{0}\"", portKey == null ? ComparisonResources.None : portKey.Name);

            // A non-positive baud rate is left out here, because FormatBaudRate would throw on it.
            if (baudRate > 0)
            {
                name += ' ' + FormatBaudRate(baudRate);
            }

            return name;
        }
    }
}
