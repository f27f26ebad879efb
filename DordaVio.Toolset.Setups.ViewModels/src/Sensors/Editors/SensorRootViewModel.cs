using System;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors.Editors
{
    /// <summary>
    /// View model editing a sensor of type <typeparamref name="T"/>; sensors with editors of their own derive from it.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class SensorRootViewModel<T> : ViewModelBase
        where T : Sensor
    {
        /// <summary>
        /// Initializes a new instance of <see cref="SensorRootViewModel{T}"/> for the sensor <paramref name="element"/>.
        /// </summary>
        public SensorRootViewModel(SetupElement element)
            : base(element)
        {
            Sensor = (T)element;
        }

        /// <summary>
        /// Gets the sensor edited.
        /// </summary>
        public T Sensor { get; private set; }
    }

    /// <summary>
    /// View model editing a <see cref="ThermocoupleSensor"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class ThermocoupleSensorViewModel : SensorRootViewModel<ThermocoupleSensor>
    {
        public ThermocoupleSensorViewModel(SetupElement element)
            : base(element)
        {
        }
    }

    /// <summary>
    /// View model editing a <see cref="LoadCellSensor"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class LoadCellSensorViewModel : SensorRootViewModel<LoadCellSensor>
    {
        public LoadCellSensorViewModel(SetupElement element)
            : base(element)
        {
        }
    }
}
