using System;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.Setups.ViewModels.Sensors.Editors;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
	/// <summary>
	/// Provides a view model for an <see cref="Input"/> paired with a <see cref="Sensor"/>.
	/// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class InputSensorPairViewModel : ViewModelBase
	{
		/// <summary>
		/// Initializes a new instance of the InputSensorPairViewModel class.
		/// </summary>
		/// <param name="sensor">The sensor that the view model adapts to the UI.</param>
		/// <param name="inputKey">The key used to reference the input on the setup.</param>
		/// <param name="setup">The setup associated with the measurement.</param>
		public InputSensorPairViewModel(Sensor sensor, InputKey inputKey, Setup setup)
			: base(sensor)
		{
            // The setup is required even when only a sensor is given, because Input and Group
            // resolve the input key against it on every read.
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            // Either side of the pair may be missing, but not both; a null sensor describes an
            // input with no sensor attached.
            if (sensor == null && inputKey == null)
			{
				throw new ArgumentException("'sensor' and 'inputReference' cannot both be null.");
			}

			m_setup = setup;

			this.Sensor = sensor;
            // NullSensor stands for an empty slot, so it gets no event subscription, no editor
            // view model and no channel list.
            if (sensor != null && !(sensor is NullSensor))
			{
				// This subscription keeps the view model reachable from the sensor until Dispose
				// removes it.
				this.Sensor.InputChanged += new EventHandler(Sensor_InputChanged);
				// Sensor types not matched here leave SensorViewModel null.
				if (sensor is AnalogVoltageSensor)
				{
					this.SensorViewModel = new AnalogVoltageSensorViewModel(sensor);
				}
				else if (sensor is RotationalSensor)
				{
					this.SensorViewModel = new RotationalSensorViewModel(sensor);
				}
				else if (sensor is DigitalPushButtonSensor)
				{
					this.SensorViewModel = new SensorRootViewModel<DigitalPushButtonSensor>(sensor);
				}
				else if (sensor is AnalogPushButtonSensor)
				{
					this.SensorViewModel = new SensorRootViewModel<AnalogPushButtonSensor>(sensor);
				}
				else if (sensor is ThermocoupleSensor)
				{
					this.SensorViewModel = new ThermocoupleSensorViewModel(sensor);
				}
				else if (sensor is LoadCellSensor)
				{
					this.SensorViewModel = new LoadCellSensorViewModel(sensor);
				}
				// Joins channel names with ", "; for channels A and B the result is "A, B", and a
				// sensor with no output channels yields an empty string.
				string value = string.Empty;
				foreach (ChannelKey key in sensor.GetOutputChannelKeys())
				{
					value = (string.IsNullOrEmpty(value) ? key.Name : value + ", " + key.Name);
				}
				this.SensorOutputChannels = value;
			}
			this.InputKey = inputKey;
		}

		/// <summary>
		/// Releases unmanaged and managed resources
		/// </summary>
		/// <param name="disposing">true to dispose managed resources</param>
		protected override void Dispose(bool disposing)
		{
            // This guard matches the subscription condition in the constructor, so only a handler
            // that was added gets removed.
            if (disposing && this.Sensor != null && !(this.Sensor is NullSensor))
            {
                this.Sensor.InputChanged -= new EventHandler(Sensor_InputChanged);
            }

			base.Dispose(disposing);
		}

		/// <summary>
		/// Gets the sensor the view model represents.
		/// </summary>
		public Sensor Sensor
		{
			get;
			private set;
		}

		private void Sensor_InputChanged(object sender, EventArgs e)
		{
			// Group is derived from Input, so both notifications are raised whenever the sensor's
			// input changes.
			OnPropertyChanged(s_inputChangedArgs);
			OnPropertyChanged(s_groupChangedArgs);
		}

		/// <summary>
		/// Gets the view model representing the sensor's configuration.
		/// </summary>
		public object SensorViewModel
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the key the input is referenced by.
		/// </summary>
		internal InputKey InputKey { get; private set; }

		/// <summary>
		/// Gets the input the sensor is associated with.
		/// </summary>
		public IOElement Input
		{
			get
			{
				Input result = null;

				if (InputKey != null)
				{
                    // The input is resolved on each read, so changes to the setup show up without
                    // caching; the cast throws if the key resolves to a resource that is not an
                    // Input.
                    Input input = (Input)m_setup.ResolveResource(InputKey);

					// A disabled input is reported as no input, which also moves the sensor into
					// the unattached group.
					if ((input != null) && (input.IsEnabled))
					{
						result = input;
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Gets a string list of the output channels produced by the sensor.
		/// </summary>
		public string SensorOutputChannels { get; private set; }

		private static readonly System.ComponentModel.PropertyChangedEventArgs s_inputChangedArgs = new System.ComponentModel.PropertyChangedEventArgs("Input");
		private static readonly System.ComponentModel.PropertyChangedEventArgs s_groupChangedArgs = new System.ComponentModel.PropertyChangedEventArgs("Group");

		/// <summary>
		/// Gets the name of the group the sensor is in.
		/// </summary>
		public string Group
		{
			get
			{
				// A null Input covers a missing key, an unresolved key and a disabled input alike.
				if (this.Input == null)
				{
					return SensorViewModelResources.Group_UnattachedSensors;
				}

				return this.Input.GroupName;
			}
		}

        private readonly Setup m_setup;
	}
}
