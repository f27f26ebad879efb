using System;
using System.ComponentModel;
using System.Globalization;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors.Editors
{
    /// <summary>
    /// ViewModel for editing objects of type <see cref="RotationalSensor"/>.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public class RotationalSensorViewModel : SensorRootViewModel<RotationalSensor>
    {
        /// <summary>
        /// Initializes a new instance of <see cref="RotationalSensorViewModel"/>.
        /// </summary>
        /// <param name="element">Underlying <see cref="SetupElement"/> for this <see cref="SensorViewModel{T}"/>.</param>
        public RotationalSensorViewModel( SetupElement element )
            : base( element )
        {
            // The string property is derived from the sensor value, so it has to be re-raised
            // whenever the underlying count changes.
            Sensor.PulsesPerRevolutionChanged += Sensor_PulsesPerRevolutionChanged;
        }

        /// <summary>
        /// Gets the pulses per revolution  of the resolver in localized form.
        /// </summary>
        public String PulsesPerRevolution
        {
            get
            {
                // Formatted with the current culture through a resource pattern, so the text
                // differs by locale and is meant for display, not parsing.
                return String.Format( CultureInfo.CurrentCulture, SensorViewModelResources.PulsesPerRevolution, Sensor.PulsesPerRevolution );
            }
        }

        /// <summary>
        /// Handler for the <see cref="RotationalSensor.PulsesPerRevolutionChanged"/> event.
        /// </summary>
        /// <param name="sender">Object triggering this event.</param>
        /// <param name="e">Event data.</param>
        private void Sensor_PulsesPerRevolutionChanged( Object sender, EventArgs e )
        {
            OnPropertyChanged( s_pulsesPerRevolutionChangedArgs );
        }

        /// <summary>
        /// Property changed event arguments for the <see cref="PulsesPerRevolution"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_pulsesPerRevolutionChangedArgs = new PropertyChangedEventArgs( nameof( PulsesPerRevolution ) );
    }
}
