using System;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors.Editors
{
    /// <summary>
    /// Implements a <see cref="DataTemplateSelector"/> for sensors.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public class SensorEditorTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets the <see cref="DataTemplate"/> that represents an <see cref="AnalogVoltageSensor"/>.
        /// </summary>
        public DataTemplate AnalogVoltageSensor { get; set; }

        /// <summary>
        /// Gets the <see cref="DataTemplate"/> that represents an <see cref="RotationalSensor"/>.
        /// </summary>
        public DataTemplate RotationalSensor { get; set; }

        /// <summary>
        /// Gets the <see cref="DataTemplate"/> that represents an <see cref="AnalogPushButtonSensor"/>.
        /// </summary>
        public DataTemplate AnalogPushButtonSensor { get; set; }

        /// <summary>
        /// Gets the <see cref="DataTemplate"/> that represents an <see cref="DigitalPushButtonSensor"/>.
        /// </summary>
        public DataTemplate DigitalPushButtonSensor { get; set; }

        /// <summary>
        /// Gets the <see cref="DataTemplate"/> that represents an <see cref="Sensors.ThermocoupleSensor"/>.
        /// </summary>
        public DataTemplate ThermocoupleSensor { get; set; }

        /// <summary>
        /// Gets the <see cref="DataTemplate"/> that represents an <see cref="Sensors.LoadCellSensor"/>.
        /// </summary>
        public DataTemplate LoadCellSensor { get; set; }

        /// <inheritdoc/>
        public override DataTemplate SelectTemplate(Object item, DependencyObject container)
        {
            DataTemplate template;
            // Order matters if the view model types derive from one another: the first matching
            // check wins, so a more derived type must be tested before its base.
            if (item is AnalogVoltageSensorViewModel)
            {
                template = AnalogVoltageSensor;
            }
            else if (item is RotationalSensorViewModel)
            {
                template = RotationalSensor;
            }
            else if (item is SensorRootViewModel<AnalogPushButtonSensor>)
            {
                template = AnalogPushButtonSensor;
            }
            else if (item is SensorRootViewModel<DigitalPushButtonSensor>)
            {
                template = DigitalPushButtonSensor;
            }
            else if (item is ThermocoupleSensorViewModel)
            {
                template = ThermocoupleSensor;
            }
            else if ( item is LoadCellSensorViewModel)
            {
                template = LoadCellSensor;
            }
            else
            {
                // Unknown items, null among them, get an empty template, so nothing is shown
                // instead of an exception being thrown.
                template = new DataTemplate( );
            }

            return template;
        }
    }
}
