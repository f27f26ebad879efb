namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Setups.Sensors;
    using System;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A class representing a comparison of a rotational sensors.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class RotationalSensorRenderer : SensorRenderer
    {
        internal RotationalSensorRenderer( RotationalSensor sensor ) 
            : base( sensor )
        {
            Populate( sensor );
        }

        /// <summary>
        /// Gets the type of the input.
        /// </summary>
        public String InputType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the pulses per revolution.
        /// </summary>
        public Double PulsesPerRevolution
        {
            get;
            private set;
        }

        /// <summary>
        /// Populates this comparison based on the rotational sensor to compare.
        /// </summary>
        private void Populate( RotationalSensor sensor )
        {
            // The sensor is named after its output, so two rotational sensors with the same output
            // name share a row.
            Name = sensor.OutputName;
            SensorType = SensorResources.RotationalSensorTypeName;
            // The formatted input is what groups and matches the sensor in the comparison.
            Input = ComparisonFormatter.Format( sensor.Input );
            // The conditioning mode is shown through its enum label, not its raw value.
            InputType = EnumLabelConverter.Format( sensor.ConditioningMode );
            // The pulse count stays a number so differences between setups show directly.
            PulsesPerRevolution = sensor.PulsesPerRevolution;
        }
    }
}
