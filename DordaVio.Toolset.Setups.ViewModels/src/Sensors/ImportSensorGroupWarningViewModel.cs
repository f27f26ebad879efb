using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    /// <summary>
    /// ViewModel for controlling the display of the import sensor group warning.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public sealed class ImportSensorGroupWarningViewModel
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="setup"><see cref="Setup"/> on which this <see cref="Sensor"/> is defined.</param>
        /// <param name="sensors"><see cref="ImportedSensor"/> to create this <see cref="ViewModel"/>.</param>
        public ImportSensorGroupWarningViewModel( Setup setup, IEnumerable<ImportedSensor> sensors )
        {
            if ( setup == null )
            {
                throw new ArgumentNullException( nameof( setup ) );
            }

            if ( sensors == null )
            {
                throw new ArgumentNullException( nameof( sensors ) );
            }

            // Group the imported sensors into the groups of the <see cref="Input"/> to which they are assigned.
            PopulateGroupedSensors( setup, sensors );

            // Confirming only raises CloseRequest; the grouping is built once in the constructor
            // and never refreshed.
            ConfirmCommand = new ParameterlessCommand( OnConfirmCommand );
        }

        /// <summary>
        /// Collection of <see cref="Input"/> groups <see cref="Sensor"/> belong to.
        /// </summary>
        public IReadOnlyList<ImportedSensorGroupViewModel> SensorGroups { get; private set; }

        /// <summary>
        /// Occurs when this <see cref="ImportSensorGroupWarningViewModel"/> instance is requested to close.
        /// </summary>
        public event EventHandler CloseRequest;

        /// <summary>
        /// Raises the <see cref="CloseRequest"/> event.
        /// </summary>
        private void OnCloseRequest( )
        {
            if ( CloseRequest != null )
            {
                CloseRequest( this, EventArgs.Empty );
            }
        }

        /// <summary>
        /// Initializes the <see cref="SensorGroups"/> with the given <see cref="Setup"/> <see cref="Input"/> and sensors.
        /// </summary>
        /// <param name="setup"><see cref="Setup"/> containing the given <see cref="Input"/>.</param>
        /// <param name="sensors"><see cref="ImportedSensor"/> for which <see cref="SensorGroups"/> should be populated.</param>
        private void PopulateGroupedSensors( Setup setup, IEnumerable<ImportedSensor> sensors )
        {
            // Outer keys are group names and inner keys are input names, so both the groups and
            // the sensors within each group come out in the string order of their keys.
            var groups = new SortedList<string, SortedList<string, ImportedSensor>>( );
            foreach ( var sensor in sensors )
            {
                var currentSensor = sensor.Sensor;
                // Sensors without an input reference are skipped entirely, so they never appear in
                // any group.
                if ( currentSensor != null && currentSensor.Input != null )
                {
                    // Default group name of all sensor that are not assigned to an input before import operation.
                    string groupName = SensorResources.ImportedSensorUndefinedInputs;

                    // Resolve the input assigned to the current sensor.
                    var input = ( Input )setup.ResolveResource( currentSensor.Input );
                    // A reference that does not resolve to an Input keeps the sensor in the
                    // placeholder group for undefined inputs.
                    if ( input != null )
                    {
                        // Use the name of the input group.
                        groupName = input.GroupName;
                    }

                    SortedList<string, ImportedSensor> sensorList;
                    if ( !groups.TryGetValue( groupName, out sensorList ) )
                    {
                        sensorList = new SortedList<string, ImportedSensor>( );
                        groups.Add( groupName, sensorList );
                    }

                    // Use the input name as key, when no input assigned by sensor use a placeholder text.
                    string key = SensorViewModelResources.UndefinedInput;
                    // This null check always passes here because the enclosing condition already
                    // requires an input; only an empty name falls back to the placeholder key.
                    if ( sensor.Sensor.Input != null && !string.IsNullOrEmpty( sensor.Sensor.Input.Name ) )
                    {
                        key = sensor.Sensor.Input.Name;
                    }

                    // SortedList.Add throws ArgumentException on a duplicate key, so two sensors
                    // in one group with the same input name, or both with empty names, stop the
                    // constructor.
                    sensorList.Add( key, sensor );
                }
            }

            // Create groups with sensors that use the group as their input group.
            SensorGroups = new List<ImportedSensorGroupViewModel>( groups.Select( kvp => new ImportedSensorGroupViewModel( kvp.Key, new List<ImportedSensor>( kvp.Value.Values ) ) ) );
        }

        /// <summary>
        /// <see cref="ParameterlessCommand"/> that closes this <see cref="ImportSensorGroupWarningViewModel"/>.
        /// </summary>
        public ParameterlessCommand ConfirmCommand { get; private set; }

        /// <summary>
        /// Closes this <see cref="ImportSensorGroupWarningViewModel"/>.
        /// </summary>
        private void OnConfirmCommand( )
        {
            OnCloseRequest( );
        }
    }
}
