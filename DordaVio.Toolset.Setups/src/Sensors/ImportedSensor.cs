using System;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;


namespace DordaVio.Toolset.Setups.Sensors
{
    /// <summary>
    /// Stores information about the state of a sensor imported from a Legacy Setup,
    /// e.g. did the argument exist or was a default value used. 
    /// </summary>
    /// <seealso cref="ImportedSensorState"/>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class ImportedSensor
    {
        /// <summary>
        /// Initializes a new instance of the ImportedSensor class.
        /// </summary>
        /// <param name="sensor">Reference to imported sensor, cannot be null.</param>
        /// <param name="state">State of the imported sensor.</param>
        public ImportedSensor(Sensor sensor, ImportedSensorState state)
        {
            // Only the sensor is checked; the state is stored as given.
            if (sensor == null) { throw new ArgumentNullException("sensor"); }

            Sensor = sensor;

            State = state;
        }
        
        /// <summary>
        /// The imported sensor; never null after construction.
        /// </summary>
        public Sensor Sensor { get; private set; }

        /// <summary>
        /// Gets the state of the sensor.
        /// </summary>
        /// <value>The state.</value>
        public ImportedSensorState State { get; private set; }
    }
}
