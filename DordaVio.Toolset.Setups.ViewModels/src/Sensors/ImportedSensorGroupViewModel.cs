using System;
using System.Collections.Generic;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    /// <summary>
    /// An input group with the imported sensors assigned to its inputs, as the import sensor group warning lists them.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class ImportedSensorGroupViewModel
    {
        public ImportedSensorGroupViewModel(string name, IReadOnlyList<ImportedSensor> sensors)
        {
            Name = name;
            Sensors = sensors;
        }

        /// <summary>
        /// Gets the name of the input group.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the sensors of the group, in input name order.
        /// </summary>
        public IReadOnlyList<ImportedSensor> Sensors { get; private set; }
    }
}
