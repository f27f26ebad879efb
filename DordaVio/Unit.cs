namespace DordaVio
{
    /// <summary>
    /// A unit of a <see cref="Quantity"/>. <see cref="None"/> (0) is no unit chosen: it stands for the
    /// base unit of whatever quantity it is used with (the unit values are stored in, and converted
    /// from and to), and is the only unit of the user type, so a channel of no quantity and no unit is
    /// a plain number. The numeric values are stored in setup and data set files, so members keep
    /// their values.
    /// </summary>
    public enum Unit
    {
        /// <summary>No unit chosen: the base unit of the quantity; the unit of the user type.</summary>
        None = 0,

        /// <summary>No unit chosen, as the telltales name it.</summary>
        NULL = None,

        /// <summary>No unit chosen, as a new analog voltage input content starts.</summary>
        Empty = None,

        /// <summary>The base unit of the quantity, as the data engine's channels of a text unit take it.</summary>
        Base = None,

        /// <summary>No unit, as a DBC signal starts until its unit text is mapped.</summary>
        Unknown = None,

        /// <summary>No unit, as the data engine names it.</summary>
        Undefined = None,

        /// <summary>No unit, as a new stream channel content starts.</summary>
        NotSet = None,

        /// <summary>The default unit of the quantity, which is its base unit.</summary>
        Default = None,

        /// <summary>The base unit of the quantity, as a sensor's offset is solved in it.</summary>
        Natural = None,

        /// <summary>The unit of a raw analog reading, a plain number of the user type.</summary>
        ADURaw = None,

        /// <summary>Volt (V).</summary>
        Volt = 1,
        /// <summary>Millivolt (mV).</summary>
        Millivolt = 2,

        /// <summary>Degree Celsius (°C).</summary>
        DegreeCelsius = 3,
        /// <summary>Kelvin (K).</summary>
        Kelvin = 4,
        /// <summary>Degree Fahrenheit (°F).</summary>
        DegreeFahrenheit = 5,

        /// <summary>Second (s).</summary>
        Second = 6,
        /// <summary>Millisecond (ms).</summary>
        Millisecond = 7,
        /// <summary>Microsecond (µs).</summary>
        Microsecond = 8,

        /// <summary>Hertz (Hz).</summary>
        Hertz = 9,
        /// <summary>Kilohertz (kHz).</summary>
        Kilohertz = 10,

        /// <summary>Revolution per minute (rpm).</summary>
        RevolutionPerMinute = 11,
        /// <summary>Radian per second (rad/s).</summary>
        RadianPerSecond = 12,

        /// <summary>Percent (%).</summary>
        Percent = 13,

        /// <summary>Ohm (Ω).</summary>
        Ohm = 14,
        /// <summary>Kiloohm (kΩ).</summary>
        Kiloohm = 15,
    }
}
