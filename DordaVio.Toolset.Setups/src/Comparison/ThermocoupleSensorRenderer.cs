namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Setups.Sensors;
    using System;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A class representing a comparison of a thermocouple sensor.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class ThermocoupleSensorRenderer : SensorRenderer
    {
        internal ThermocoupleSensorRenderer( ThermocoupleSensor sensor ) 
            : base( sensor )
        {
            Populate( sensor );
        }

        /// <summary>
        /// Gets the output.
        /// </summary>
        public String Output
        {
            get;
            private set;
        }

        /// <summary>
        /// Populates the items for comparing thermocouple sensors.
        /// </summary>
        /// <param name="sensor">
        /// The thermocouple sensor to compare.
        /// </param>
        private void Populate( ThermocoupleSensor sensor )
        {
            ThermocoupleChannel sensorChannel = sensor.Output;
            
            Name = sensor.Output.Name;
            SensorType = SensorResources.ThermcoupleSensorTypeName;
            // The input is shown with the voltage unit and an empty user unit, so only the output
            // line carries the user unit.
            Input = ComparisonFormatter.Format( sensor.Input, sensorChannel.Quantity, sensorChannel.VoltageUnit, string.Empty );
            Output = ComparisonFormatter.Format( sensorChannel.Quantity, sensorChannel.OutputUnit, sensorChannel.UserUnit );
            
            // A space is added only when there is output text, so an empty output becomes just
            // "(type)" with no leading space.
            if( !String.IsNullOrEmpty( Output ) )
            {
                Output += " ";
            }
            
            // The data type always closes the output, e.g. "degC (Int16)" or "(Int16)".
            Output += "(" + EnumLabelConverter.Format( sensorChannel.DataType ) + ")";
        }
    }
}
