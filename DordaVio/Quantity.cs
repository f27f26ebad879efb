namespace DordaVio
{
    /// <summary>
    /// The physical quantity a value or channel measures. The numeric values are stored in setup
    /// and data set files, so members keep their values.
    /// </summary>
    public enum Quantity
    {
        /// <summary>
        /// No physical quantity, the user type: the value is a plain number, or carries a free-text
        /// user unit. Its only unit is <see cref="Unit.None"/>.
        /// </summary>
        None = 0,

        /// <summary>The user type, as the callers that test for an unknown quantity name it.</summary>
        Unknown = None,

        /// <summary>The user type, as the look-up tables and the data engine name it.</summary>
        Undefined = None,

        /// <summary>The user type, as the channel information and the view models name it.</summary>
        User = None,

        /// <summary>The user type, as a new stream channel content starts.</summary>
        NotSet = None,

        /// <summary>The user type, as the telltales name it: the channel is known by its user unit.</summary>
        Custom = None,

        /// <summary>The user type, as the calibrated inputs and offset channels name it.</summary>
        NoQuantity = None,

        /// <summary>The user type, as look-up table values, alarms and statistics name it.</summary>
        Dimensionless = None,

        /// <summary>The user type, as the look-up table view models name it.</summary>
        UserType = None,

        /// <summary>The user type of a plain, unscaled threshold.</summary>
        Raw = None,

        /// <summary>The user type of a raw analog reading, as a push button's threshold holds it.</summary>
        ADURaw = None,

        /// <summary>
        /// The user type, as a bit field channel has it (it carries no quantity), so the content
        /// that encodes one can require it.
        /// </summary>
        BitField = None,

        /// <summary>Electric potential; base unit volt.</summary>
        Voltage = 1,

        /// <summary>Voltage, as the analog voltage inputs and sensors name it.</summary>
        ElectricPotential = Voltage,

        /// <summary>Voltage, as a thermocouple's input is named.</summary>
        ThermoVoltage = Voltage,

        /// <summary>Voltage, as the comparison of an analog voltage input content names it.</summary>
        AnalogSignal = Voltage,

        /// <summary>Temperature; base unit degree Celsius.</summary>
        Temperature = 2,

        /// <summary>Time; base unit second.</summary>
        Time = 3,

        /// <summary>Frequency; base unit hertz.</summary>
        Frequency = 4,

        /// <summary>Angular velocity; base unit radian per second.</summary>
        AngularVelocity = 5,

        /// <summary>Ratio in percent; base unit percent.</summary>
        Percentage = 6,

        /// <summary>Electrical resistance; base unit ohm.</summary>
        Resistance = 7,
    }
}
