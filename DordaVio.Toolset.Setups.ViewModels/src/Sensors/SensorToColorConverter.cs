/*
 * WPF value converter that picks one of five settable brushes according to the runtime type of a
 * Sensor, for one-way bindings. Null values, non-sensor values and sensor types not tested here
 * all get UnknownSensorBrush. ConvertBack hands no value back to the binding.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class SensorToColorConverter : IValueConverter
    {
        public Brush AnalogVoltageSensorBrush
        {
            get;
            set;
        }

        public Brush ThermocoupleSensorBrush
        {
            get;
            set;
        }

        public Brush DigitalSensorBrush
        {
            get;
            set;
        }

        public Brush LoadCellSensorBrush
        {
            get;
            set;
        }

        public Brush UnknownSensorBrush
        {
            get;
            set;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Brush result = UnknownSensorBrush;
            Sensor sensor = value as Sensor;

            if (sensor != null)
            {
                // Tests run in order and the first match wins, so a type derived from an
                // earlier-tested class gets that class's brush. Analog push-button sensors share
                // the analog voltage brush.
                if (sensor is AnalogSensor)
                {
                    result = AnalogVoltageSensorBrush;
                }
                else if (sensor is AnalogPushButtonSensor)
                {
                    result = AnalogVoltageSensorBrush;
                }
                else if (sensor is ThermocoupleSensor)
                {
                    result = ThermocoupleSensorBrush;
                }
                else if (sensor is DigitalSensor)
                {
                    result = DigitalSensorBrush;
                }
                else if (sensor is LoadCellSensor)
                {
                    result = LoadCellSensorBrush;
                }
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue tells the binding engine that there is no converted value, so nothing is
            // written back to the source.
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
