using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio
{
    /// <summary>
    /// Knows the quantities, the units of each quantity, their abbreviations and descriptions, and
    /// converts values between the units of a quantity.
    /// </summary>
    /// <remarks>
    /// Every unit is defined against the base unit of its quantity: a value in the unit converts to
    /// the base unit as <c>value * gain + offset</c>. The base unit is the quantity's default unit
    /// (a rotational sensor's output in <see cref="Unit.Default"/> is in radians per second).
    /// <see cref="Unit.None"/> (no unit chosen) stands for the base unit in look-ups and conversions,
    /// and is a valid unit of every quantity; the user type <see cref="Quantity.None"/> has no units of
    /// its own: its values carry <see cref="Unit.None"/> and are never converted.
    /// </remarks>
    public class UnitsDatabase
    {
        private sealed class QuantityInfo
        {
            public QuantityInfo(Quantity quantity, string description, params UnitInfo[] units)
            {
                Quantity = quantity;
                Description = description;
                Units = units;
            }

            public Quantity Quantity { get; private set; }
            public string Description { get; private set; }
            /// <summary>The units of the quantity; the first is the base and default unit.</summary>
            public UnitInfo[] Units { get; private set; }
        }

        private sealed class UnitInfo
        {
            public UnitInfo(Unit unit, string abbreviation, string description, double gain, double offset)
            {
                Unit = unit;
                Abbreviation = abbreviation;
                Description = description;
                Gain = gain;
                Offset = offset;
            }

            public Unit Unit { get; private set; }
            public string Abbreviation { get; private set; }
            public string Description { get; private set; }
            /// <summary>Gain from this unit to the base unit.</summary>
            public double Gain { get; private set; }
            /// <summary>Offset from this unit to the base unit, in the base unit.</summary>
            public double Offset { get; private set; }
        }

        private static readonly QuantityInfo[] s_quantities =
        {
            new QuantityInfo(Quantity.None, "User Type"),
            new QuantityInfo(Quantity.Voltage, "Voltage",
                new UnitInfo(Unit.Volt, "V", "Volt", 1.0, 0.0),
                new UnitInfo(Unit.Millivolt, "mV", "Millivolt", 0.001, 0.0)),
            new QuantityInfo(Quantity.Temperature, "Temperature",
                new UnitInfo(Unit.DegreeCelsius, "\u00B0C", "Degree Celsius", 1.0, 0.0),
                new UnitInfo(Unit.Kelvin, "K", "Kelvin", 1.0, -273.15),
                new UnitInfo(Unit.DegreeFahrenheit, "\u00B0F", "Degree Fahrenheit", 5.0 / 9.0, -32.0 * 5.0 / 9.0)),
            new QuantityInfo(Quantity.Time, "Time",
                new UnitInfo(Unit.Second, "s", "Second", 1.0, 0.0),
                new UnitInfo(Unit.Millisecond, "ms", "Millisecond", 0.001, 0.0),
                new UnitInfo(Unit.Microsecond, "\u00B5s", "Microsecond", 0.000001, 0.0)),
            new QuantityInfo(Quantity.Frequency, "Frequency",
                new UnitInfo(Unit.Hertz, "Hz", "Hertz", 1.0, 0.0),
                new UnitInfo(Unit.Kilohertz, "kHz", "Kilohertz", 1000.0, 0.0)),
            new QuantityInfo(Quantity.AngularVelocity, "Angular Velocity",
                new UnitInfo(Unit.RadianPerSecond, "rad/s", "Radians per Second", 1.0, 0.0),
                new UnitInfo(Unit.RevolutionPerMinute, "rpm", "Revolutions per Minute", 2.0 * Math.PI / 60.0, 0.0)),
            new QuantityInfo(Quantity.Percentage, "Percentage",
                new UnitInfo(Unit.Percent, "%", "Percent", 1.0, 0.0)),
            new QuantityInfo(Quantity.Resistance, "Resistance",
                new UnitInfo(Unit.Ohm, "\u03A9", "Ohm", 1.0, 0.0),
                new UnitInfo(Unit.Kiloohm, "k\u03A9", "Kiloohm", 1000.0, 0.0)),
        };

        private static readonly UnitsDatabase s_instance = new UnitsDatabase();

        /// <summary>
        /// Gets the shared instance.
        /// </summary>
        public static UnitsDatabase Instance
        {
            get { return s_instance; }
        }

        #region Quantities

        /// <summary>
        /// Gets every quantity, <see cref="Quantity.None"/> included.
        /// </summary>
        public IEnumerable<Quantity> Quantities()
        {
            return s_quantities.Select(info => info.Quantity).ToList();
        }

        /// <summary>
        /// Gets the description of a quantity.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The quantity is not defined.</exception>
        public string QuantityDesc(Quantity quantity)
        {
            return GetQuantity(quantity).Description;
        }

        /// <summary>
        /// Finds the quantity with a description, ignoring case.
        /// </summary>
        public bool QuantityFromDesc(string description, out Quantity quantity)
        {
            QuantityInfo info = s_quantities.FirstOrDefault(q => String.Equals(q.Description, description, StringComparison.OrdinalIgnoreCase));
            quantity = info != null ? info.Quantity : Quantity.None;
            return info != null;
        }

        /// <summary>
        /// Finds the quantity that has a unit with an abbreviation (case sensitive: "mV" is not "MV").
        /// </summary>
        public bool QuantityFromUnitAbbr(string abbreviation, out Quantity quantity)
        {
            return FindUnit(u => String.Equals(u.Abbreviation, abbreviation, StringComparison.Ordinal), out quantity) != null;
        }

        /// <summary>
        /// Finds the quantity that has a unit with a description, ignoring case.
        /// </summary>
        public bool QuantityFromUnitDesc(string description, out Quantity quantity)
        {
            return FindUnit(u => String.Equals(u.Description, description, StringComparison.OrdinalIgnoreCase), out quantity) != null;
        }

        #endregion

        #region Units

        /// <summary>
        /// Gets the units of a quantity, the default unit first. <see cref="Quantity.None"/> has none.
        /// </summary>
        public IEnumerable<Unit> Units(Quantity quantity)
        {
            return GetQuantity(quantity).Units.Select(u => u.Unit).ToList();
        }

        /// <summary>
        /// Gets the default unit of a quantity: its base unit, or <see cref="Unit.None"/> for
        /// <see cref="Quantity.None"/>.
        /// </summary>
        public Unit DefaultUnit(Quantity quantity)
        {
            UnitInfo[] units = GetQuantity(quantity).Units;
            return units.Length > 0 ? units[0].Unit : Unit.None;
        }

        /// <summary>
        /// Tells whether a unit is one of the units of a quantity. <see cref="Unit.None"/>, the base
        /// unit, is valid for every quantity, as the channels an input or sensor builds in it are.
        /// </summary>
        public bool IsValidUnit(Quantity quantity, Unit unit)
        {
            QuantityInfo info = GetQuantity(quantity);
            return unit == Unit.None || info.Units.Any(u => u.Unit == unit);
        }

        /// <summary>
        /// Tells whether an abbreviation names a unit of a quantity (case sensitive).
        /// </summary>
        public bool IsValidUnitAbbr(Quantity quantity, string abbreviation)
        {
            return GetQuantity(quantity).Units.Any(u => String.Equals(u.Abbreviation, abbreviation, StringComparison.Ordinal));
        }

        /// <summary>
        /// Tells whether a description names a unit of a quantity, ignoring case.
        /// </summary>
        public bool IsValidUnitDesc(Quantity quantity, string description)
        {
            return GetQuantity(quantity).Units.Any(u => String.Equals(u.Description, description, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds the unit with an abbreviation (case sensitive).
        /// </summary>
        public bool UnitFromUnitAbbr(string abbreviation, out Unit unit)
        {
            Quantity quantity;
            UnitInfo info = FindUnit(u => String.Equals(u.Abbreviation, abbreviation, StringComparison.Ordinal), out quantity);
            unit = info != null ? info.Unit : Unit.None;
            return info != null;
        }

        /// <summary>
        /// Finds the unit with a description, ignoring case.
        /// </summary>
        public bool UnitFromUnitDesc(string description, out Unit unit)
        {
            Quantity quantity;
            UnitInfo info = FindUnit(u => String.Equals(u.Description, description, StringComparison.OrdinalIgnoreCase), out quantity);
            unit = info != null ? info.Unit : Unit.None;
            return info != null;
        }

        /// <summary>
        /// Gets the abbreviation of the default unit of a quantity.
        /// </summary>
        public string UnitAbbr(Quantity quantity)
        {
            return UnitAbbr(quantity, Unit.None);
        }

        /// <summary>
        /// Gets the abbreviation of a unit of a quantity (<see cref="Unit.None"/>: the base unit).
        /// Empty for <see cref="Quantity.None"/> and for a unit that is not of the quantity.
        /// </summary>
        public string UnitAbbr(Quantity quantity, Unit unit)
        {
            UnitInfo info = FindUnit(quantity, unit);
            return info != null ? info.Abbreviation : String.Empty;
        }

        /// <summary>
        /// Gets the description of a unit of a quantity (<see cref="Unit.None"/>: the base unit).
        /// Empty for <see cref="Quantity.None"/> and for a unit that is not of the quantity.
        /// </summary>
        public string UnitDesc(Quantity quantity, Unit unit)
        {
            UnitInfo info = FindUnit(quantity, unit);
            return info != null ? info.Description : String.Empty;
        }

        #endregion

        #region Conversions

        /// <summary>
        /// Gets the gain that converts a value in <paramref name="unit"/> to the base unit of the
        /// quantity (base = value * gain + offset).
        /// </summary>
        /// <exception cref="ArgumentException">The unit is not a unit of the quantity.</exception>
        public double Gain(Quantity quantity, Unit unit)
        {
            UnitInfo info = GetConvertibleUnit(quantity, unit);
            return info != null ? info.Gain : 1.0;
        }

        /// <summary>
        /// Gets the offset that converts a value in <paramref name="unit"/> to the base unit of the
        /// quantity (base = value * gain + offset).
        /// </summary>
        /// <exception cref="ArgumentException">The unit is not a unit of the quantity.</exception>
        public double Offset(Quantity quantity, Unit unit)
        {
            UnitInfo info = GetConvertibleUnit(quantity, unit);
            return info != null ? info.Offset : 0.0;
        }

        /// <summary>
        /// Gets the gain that converts a value from one unit of a quantity to another
        /// (to = from * gain + offset).
        /// </summary>
        /// <exception cref="ArgumentException">A unit is not a unit of the quantity.</exception>
        public double Gain(Quantity quantity, Unit fromUnit, Unit toUnit)
        {
            return Gain(quantity, fromUnit) / Gain(quantity, toUnit);
        }

        /// <summary>
        /// Gets the offset that converts a value from one unit of a quantity to another
        /// (to = from * gain + offset).
        /// </summary>
        /// <exception cref="ArgumentException">A unit is not a unit of the quantity.</exception>
        public double Offset(Quantity quantity, Unit fromUnit, Unit toUnit)
        {
            return (Offset(quantity, fromUnit) - Offset(quantity, toUnit)) / Gain(quantity, toUnit);
        }

        /// <summary>
        /// Converts a value from a unit of a quantity to the quantity's base unit.
        /// </summary>
        /// <exception cref="ArgumentException">The unit is not a unit of the quantity.</exception>
        public double Convert(double value, Quantity quantity, Unit fromUnit)
        {
            return value * Gain(quantity, fromUnit) + Offset(quantity, fromUnit);
        }

        /// <summary>
        /// Converts a value from one unit of a quantity to another.
        /// </summary>
        /// <exception cref="ArgumentException">A unit is not a unit of the quantity.</exception>
        public double Convert(double value, Quantity quantity, Unit fromUnit, Unit toUnit)
        {
            return (Convert(value, quantity, fromUnit) - Offset(quantity, toUnit)) / Gain(quantity, toUnit);
        }

        #endregion

        #region Implementation

        private static QuantityInfo GetQuantity(Quantity quantity)
        {
            QuantityInfo info = s_quantities.FirstOrDefault(q => q.Quantity == quantity);
            if (info == null)
            {
                throw new ArgumentOutOfRangeException("quantity", quantity, "Unknown quantity.");
            }
            return info;
        }

        /// <summary>
        /// The unit of a quantity, with <see cref="Unit.None"/> read as the base unit; null when the quantity has no units or the unit is not one of them.
        /// </summary>
        private static UnitInfo FindUnit(Quantity quantity, Unit unit)
        {
            UnitInfo[] units = GetQuantity(quantity).Units;
            if (units.Length == 0)
            {
                return null;
            }
            return unit == Unit.None ? units[0] : units.FirstOrDefault(u => u.Unit == unit);
        }

        /// <summary>
        /// The unit to convert with; null (no conversion) for a quantity without units.
        /// </summary>
        private static UnitInfo GetConvertibleUnit(Quantity quantity, Unit unit)
        {
            if (GetQuantity(quantity).Units.Length == 0)
            {
                return null;
            }
            UnitInfo info = FindUnit(quantity, unit);
            if (info == null)
            {
                throw new ArgumentException(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} is not a unit of {1}.", unit, quantity), "unit");
            }
            return info;
        }

        private static UnitInfo FindUnit(Func<UnitInfo, bool> match, out Quantity quantity)
        {
            foreach (QuantityInfo info in s_quantities)
            {
                UnitInfo unit = info.Units.FirstOrDefault(match);
                if (unit != null)
                {
                    quantity = info.Quantity;
                    return unit;
                }
            }
            quantity = Quantity.None;
            return null;
        }

        #endregion
    }
}
