using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
	/// <summary>
	/// Converts an object to its UI color.
	/// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class InputToColorConverter : IValueConverter
	{
		/// <summary>
		/// Initializes a new instance of the InputToColorConverter class.
		/// </summary>
		public InputToColorConverter()
		{
		}

		/// <summary>
		/// Gets or sets the brush used to display analog voltage inputs.
		/// </summary>
		public Brush AnalogVoltageInputBrush
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the brush used to display thermocouple inputs.
		/// </summary>
		public Brush ThermocoupleInputBrush
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the brush used to display digital level inputs.
		/// </summary>
		public Brush DigitalLevelInputBrush
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the brush used to display digital pulse inputs.
		/// </summary>
		public Brush DigitalPulseInputBrush
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the brush used to display digital beacon inputs.
		/// </summary>
		public Brush DigitalBeaconInputBrush
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the brush used to display load cell inputs.
		/// </summary>
		public Brush LoadCellInputBrush
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the brush used to display inputs of unknown type.
		/// </summary>
		public Brush UnknownInputBrush
		{
			get;
			set;
		}

		#region IValueConverter members
		/// <summary>
		/// Converts a source value to the value to be passed to the target.
		/// </summary>
		/// <param name="value">The value to convert.</param>
		/// <param name="targetType">The type of the target.</param>
		/// <param name="parameter">Not used.</param>
		/// <param name="culture">Not used.</param>
		/// <returns>The converted value.</returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{

            // Anything that is not an Input, including null, gets the unknown brush.
            Brush result = UnknownInputBrush;

			Input input = value as Input;
			if (input != null)
			{
				// Analog voltage inputs are checked first because their colour depends on the
				// configured sensor type rather than the class alone.
				AnalogVoltageInput analogInput = input as AnalogVoltageInput;
				if (analogInput != null)
				{
					switch (analogInput.SensorType)
					{
						case AnalogVoltageSensorType.Standard:
							result = AnalogVoltageInputBrush;
							break;
						// An analog voltage input set up for a thermocouple shares the brush used
						// for dedicated thermocouple inputs.
						case AnalogVoltageSensorType.KTypeThermocouple:
							result = ThermocoupleInputBrush;
							break;
						default:
							// An enum value not handled above throws instead of falling back to
							// the unknown brush, so adding a sensor type requires a case here.
							throw new DordaVio.UnexpectedEnumValueException("SensorType", (int)analogInput.SensorType, typeof(AnalogVoltageSensorType));
					}
				}
				else if (input is DigitalBeaconInput)
				{
					result = DigitalBeaconInputBrush;
				}
				else if (input is DigitalLevelInput)
				{
					result = DigitalLevelInputBrush;
				}
				else if (input is DigitalPulseInput)
				{
					result = DigitalPulseInputBrush;
				}
				else if (input is LoadCellInput)
				{
					result = LoadCellInputBrush;
				}
				else if (input is ThermocoupleInput)
				{
					// An Input subclass matched by none of these branches keeps the unknown brush.
					result = ThermocoupleInputBrush;
				}
			}

            return result;
			
        }

		/// <summary>
		/// Converts a source value to the value to be passed to the target.
		/// </summary>
		/// <param name="value">The value to convert.</param>
		/// <param name="targetType">The type of the target.</param>
		/// <param name="parameter">Not used.</param>
		/// <param name="culture">Not used.</param>
		/// <returns>The converted value.</returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Colours cannot be turned back into inputs, so the binding is told no value was
			// produced.
			return DependencyProperty.UnsetValue;
		}
		#endregion
	}
}
