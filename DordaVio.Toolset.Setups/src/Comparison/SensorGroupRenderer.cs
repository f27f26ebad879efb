/*
 * Renders one named group of sensors. The group name serves as both its name and its identifier,
 * and each sensor becomes a child renderer chosen by its concrete type. A sensor of a type not in
 * the list makes the constructor throw ArgumentException naming the sensors argument.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Setups.Sensors;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using DordaVio.Toolset.Metadata;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class SensorGroupRenderer : Renderer
    {
        public SensorGroupRenderer( String name, IEnumerable<Sensor> sensors )
        {
            Name = name;
            Identifier = name;
            // The sensors sequence is enumerated once, during construction.
            Populate( sensors );
        }

        [SuppressMessage( "Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification="The code is much clearer this way" )]
        private void Populate( IEnumerable<Sensor> sensors )
        {
            foreach( Sensor sensor in sensors )
            {
                // The type tests run in order and the first match wins. Children keep the order of
                // the input sequence.
                if( sensor is AnalogVoltageSensor )
                {
                    Children.Add( new AnalogVoltageSensorRenderer( (AnalogVoltageSensor)sensor ) );
                }
                else if( sensor is RotationalSensor )
                {
                    Children.Add( new RotationalSensorRenderer( (RotationalSensor)sensor ) );
                }
                else if( sensor is DigitalPushButtonSensor )
                {
                    Children.Add( new DigitalPushButtonSensorRenderer( (DigitalPushButtonSensor)sensor ) );
                }
                else if( sensor is AnalogPushButtonSensor )
                {
                    Children.Add( new AnalogPushButtonSensorRenderer( (AnalogPushButtonSensor)sensor ) );
                }
                else if( sensor is ThermocoupleSensor )
                {
                    Children.Add( new ThermocoupleSensorRenderer( (ThermocoupleSensor)sensor ) );
                }
                else if( sensor is LoadCellSensor )
                {
                    Children.Add( new LoadCellSensorRenderer( (LoadCellSensor)sensor ) );
                }
                else
                {
                    // Throwing here abandons the whole group, including children already added,
                    // because the constructor never completes.
                    throw new ArgumentException( "Unsupported sensor type!", "sensors" );
                }
            }
        }
    }
}
