using System;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
	/// <summary>
	/// Selects the template for the different sensor types.
	/// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class SensorItemTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Gets or sets the template to display analog voltage sensors.
		/// </summary>
		public DataTemplate AnalogVoltageSensorTemplate
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the template to display rotational sensors.
		/// </summary>
		public DataTemplate RotationalSensorTemplate
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the template to display analog push button sensors.
		/// </summary>
		public DataTemplate AnalogPushButtonSensorTemplate
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the template to display digital push button sensors.
		/// </summary>
		public DataTemplate DigitalPushButtonSensorTemplate
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the template to display thermocouple sensors.
		/// </summary>
		public DataTemplate ThermocoupleSensorTemplate
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the template to display load cell sensors.
		/// </summary>
		public DataTemplate LoadCellSensorTemplate
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the template to use when no sensor is found.
		/// </summary>
		public DataTemplate NoSensorTemplate
		{
			get;
			set;
		}

		#region DataTemplateSelector members
		/// <summary>
		/// Returns a template corresponding to the type of the passed object.
		/// </summary>
		/// <param name="item">Object to create a template for.</param>
		/// <param name="container">Not used.</param>
		/// <returns>A template corresponding to the type of the passed object.</returns>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// Only InputSensorPairViewModel items are handled; any other item gets
			// NoSensorTemplate.
			DataTemplate result = null;
			InputSensorPairViewModel pairViewModel = item as InputSensorPairViewModel;
			// A pair holding only an input key has a null Sensor and shows NoSensorTemplate.
			if ((pairViewModel != null) && (pairViewModel.Sensor != null))
			{
                Sensor sensor = pairViewModel.Sensor;
				// Branch order matters if one sensor type derives from another, since the first
				// match wins; keep more specific types first.
				if (sensor is AnalogVoltageSensor)
				{
					result = this.AnalogVoltageSensorTemplate;
				}
				else if (sensor is RotationalSensor)
				{
					result = this.RotationalSensorTemplate;
				}
                else if (sensor is AnalogPushButtonSensor)
				{
					result = this.AnalogPushButtonSensorTemplate;
				}
				else if (sensor is DigitalPushButtonSensor)
				{
					result = this.DigitalPushButtonSensorTemplate;
				}
				else if (sensor is LoadCellSensor)
				{
					result = this.LoadCellSensorTemplate;
				}
				else if (sensor is ThermocoupleSensor)
				{
					result = this.ThermocoupleSensorTemplate;
				}
				else
				{
					// NullSensor and any type without its own template end here, so an empty slot
					// and an unknown sensor look the same.
					result = this.NoSensorTemplate;
				}
			}
			else
			{
                // Returning NoSensorTemplate here, never null, keeps the container from falling
                // back to the default item display.
                result = this.NoSensorTemplate;
			}

            return result;
		}
		#endregion
	}
}
