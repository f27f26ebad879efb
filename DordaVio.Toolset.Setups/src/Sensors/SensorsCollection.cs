namespace DordaVio.Toolset.Setups.Sensors {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using DordaVio.Toolset.Libraries;
    using DordaVio.Toolset.Setups.IO;
    using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

    /// <summary>Contains a collection of sensors.</summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class SensorsCollection : TypedSetupElementCollection<Sensor, SensorsNode> {
        /// <summary>Initializes a new instance of the <see cref="SensorsCollection" /> class.</summary>
        internal SensorsCollection()
            : base(false) {}

        /// <summary>Gets the types that a sensor channel can be.</summary>
        /// <value>The types that a sensor channel can be.</value>
        public static IEnumerable<Guid> Types { get { return SetupElementFactory<Sensor>.ElementTypeIdentifiers; } }

        /// <summary>Gets the display name of the sensors with <paramref name="sensorType" />.</summary>
        /// <param name="sensorType">The type of sensor to retrieve display name for.</param>
        /// <returns>The display name of the sensors with the specified type.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        ///   Thrown when <paramref name="sensorType" /> is not a valid sensor.
        /// </exception>
        public static string GetDisplayNameForType(Guid sensorType) {
            return SetupElementFactory<Sensor>.GetElementName(sensorType);
        }

        /// <summary>
        ///   Adds a sensor to the sensors node.
        /// </summary>
        /// <param name="name">The name of the sensor.</param>
        /// <param name="sensorType">The type of the sensor (must be in <see cref="Types" />).</param>
        /// <returns>The sensor that was added.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="name" /> is <see langword="null" /> or empty.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="sensorType" /> is not part of <see cref="Types" />.</exception>
        /// <exception cref="NotEditableException">Thrown when this node is locked.</exception>
        public Sensor Add(string name, Guid sensorType) {
            if(string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException("name");
            }

            if(IsReadOnly) {
                throw new NotEditableException();
            }

            Sensor sensor;
            using(UndoRedoToken token = GetUndoToken(String.Format(CultureInfo.InvariantCulture,
                    SensorResources.AddSensorUndoToken, name))) {
                sensor = SetupElementFactory<Sensor>.Create(sensorType);
                sensor.Name = name;
                AddItem(sensor);
            }

            return sensor;
        }

        /// <summary>
        /// Imports a sensor from a binary file.
        /// </summary>
        /// <param name="reader">The source.</param>
        /// <returns>The imported sensor, or <see langword="null" /> when its persistence version is too new.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="reader"/> is <see langword="null"/>.</exception>
        /// <exception cref="IOException">Thrown when the file has an invalid format.</exception>
        public Sensor Import(BinaryReader reader) {
            if(reader == null) {
                throw new ArgumentNullException("reader");
            }
            if (IsReadOnly) {
                throw new NotEditableException();
            }

            var showNewVersionMessage = false;
            Sensor sensor = null;
            using (GetUndoToken(SensorResources.ImportSensorUndoToken)) {
                try {
                    sensor = SetupElementFactory<Sensor>.Import(reader);
                }
                catch (IOException e) {
                    // Only the "version too new" IOException is swallowed, matched by its exact
                    // message text; any other IOException propagates. The sensor then stays null
                    // and nothing is added.
                    if (e.Message == DordaVio.Toolset.Setups.Properties.Resources.PersistenceVersionTooNew) {
                        showNewVersionMessage = true;
                    }
                    else {
                        throw;
                    }
                }

                if (sensor != null) {
                    AddItem(sensor);
                }
            }

            // The message box is shown after the undo token is disposed, so the dialog appears
            // outside the undoable operation.
            if (showNewVersionMessage) {
                MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle,
                                String.Format(CultureInfo.CurrentCulture,
                                              DordaVio.Toolset.Setups.Properties.Resources.ErrorPersistenceVersionTooNew,
                                              SensorResources.SensorTypeName),
                    ApplicationDetails.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Returns null when the version was too new.
            return sensor;
        }

        /// <summary>
        /// Imports the sensors.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="inputKeys">The input keys.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="reader" /> is <see langword="null" />.</exception>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="1")]
        public void ImportSensors(BinaryReader reader, List<InputKey> inputKeys) {
            if (reader == null) {
                throw new ArgumentNullException("reader");
            }

            var showNewVersionMessage = false;
            using (GetUndoToken(SensorResources.ImportSensorsUndoToken)) {
                var sensors = new List<Sensor>();
                // Every input key re-reads the same serialized sensor from this position, giving
                // one independent copy per key. The stream must therefore be seekable.
                long initialPosition = reader.BaseStream.Position;
                foreach (var key in inputKeys) {
                    reader.BaseStream.Position = initialPosition;
                    Sensor sensor = null;
                    try {
                        sensor = SetupElementFactory<Sensor>.Import(reader);
                    }
                    catch (IOException e) {
                        if (e.Message == DordaVio.Toolset.Setups.Properties.Resources.PersistenceVersionTooNew) {
                            showNewVersionMessage = true;
                            // Stops at the first too-new version; copies already read for earlier
                            // keys are still added below.
                            break;
                        }
                        else {
                            throw;
                        }
                    }
                    // The input stored in the file is replaced by the key for this copy.
                    sensor.Input = key;
                    sensors.Add(sensor);
                }

                // Skips AddItemRange when inputKeys is empty or the first read failed, so no empty
                // range change is made.
                if (sensors.Any()) {
                    AddItemRange(sensors);
                }
            }

            if (showNewVersionMessage) {
                MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle,
                                String.Format(CultureInfo.CurrentCulture,
                                              DordaVio.Toolset.Setups.Properties.Resources.ErrorPersistenceVersionTooNew,
                                              SensorResources.SensorTypeName),
                    ApplicationDetails.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Imports the sensor group.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="warningCallback">The warning callback.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="reader" /> or <paramref name="warningCallback" /> is <see langword="null" />.</exception>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public void ImportSensorGroup(BinaryReader reader, Func<IReadOnlyList<ImportedSensor>, bool> warningCallback) {
            if(reader == null) {
                throw new ArgumentNullException("reader");
            }
            if(warningCallback == null) {
                throw new ArgumentNullException("warningCallback");
            }

            var sensorsToReplace = new List<Sensor>();
            var validSensors = new List<Sensor>();
            var importedSensors = new List<ImportedSensor>();
            // The count prefix is written by ExportSensorGroup; the two formats must stay in step.
            var count = reader.ReadInt32();
            bool showVersionError = false;
            for(var i = 0; i < count; i++) {
                Sensor sensor = null;
                try {
                    sensor = SetupElementFactory<Sensor>.Import(reader);
                }
                catch (IOException e) {
                    if (e.Message == DordaVio.Toolset.Setups.Properties.Resources.PersistenceVersionTooNew) {
                        showVersionError = true;
                        // A too-new sensor is skipped, and the loop continues with the next one.
                        // This only works if the factory left the stream positioned after that
                        // sensor.
                        continue;
                    }
                    throw;
                }

                var state = ImportedSensorState.UndefinedInput;
                // Only sensors whose input matches an existing resource in the setup are added.
                // Sensors with an undefined input are reported to the callback but never imported.
                if(Parent.Setup.GetAllResourcesMatchingKey(sensor.Input).Any()) {

                    validSensors.Add(sensor);
                    state = ImportedSensorState.Imported;
                }

                // Only the first existing sensor with the same input is marked for replacement,
                // and only when the imported sensor is valid. Overwrite takes precedence over the
                // Imported state when reporting.
                foreach(Sensor existingSensor in this) {
                    if (state == ImportedSensorState.Imported && ResourceKeyComparer<InputKey>.Default.Equals(existingSensor.Input,sensor.Input)) {
                        sensorsToReplace.Add(existingSensor);
                        state = ImportedSensorState.Overwrite;
                        break;
                    }
                }

                importedSensors.Add(new ImportedSensor(sensor,state));
            }

            // The callback is not invoked when no sensor is valid, and returning false cancels the
            // whole import. Removal and addition share one undo token so they undo together.
            if(validSensors.Any() && warningCallback(importedSensors)) {
                using(GetUndoToken(SensorResources.ImportSensorGroupUndoToken)) {
                    RemoveSensors(sensorsToReplace);
                    AddItemRange(validSensors);
                }
            }

            if (showVersionError) {
                MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle,
                                String.Format(CultureInfo.CurrentCulture,
                                              DordaVio.Toolset.Setups.Properties.Resources.ErrorPersistenceVersionTooNewPlural,
                                              SensorResources.SensorTypeNamePlural),
                    ApplicationDetails.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exports the sensors to the specified target as a group.
        /// </summary>
        /// <param name="sensors">The sensors.</param>
        /// <param name="writer">The target.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="sensors" /> or <paramref name="writer" /> is <see langword="null" />.</exception>
        public static void ExportSensorGroup(IEnumerable<Sensor> sensors, BinaryWriter writer) {
            if(sensors == null) {
                throw new ArgumentNullException("sensors");
            }
            if(writer == null) {
                throw new ArgumentNullException("writer");
            }

            // The count is written first; ImportSensorGroup reads it to know how many sensors
            // follow. The sequence is enumerated twice here.
            writer.Write(sensors.Count());
            foreach(var sensor in sensors) {
                sensor.Export(writer);
            }
        }

        /// <summary>Removes the specified ranges of sensors from the collection.</summary>
        /// <param name="sensors">The sensor.</param>
        /// <exception cref="NotEditableException">Thrown when this node is locked.</exception>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public void RemoveSensors(List<Sensor> sensors) {
            if(IsReadOnly) {
                throw new NotEditableException();
            }
            RemoveItemRange(sensors);
        }

        /// <summary>Creates an item of the specified type.</summary>
        /// <param name="type">The type of item to create.</param>
        /// <returns>An item of the specified type.</returns>
        protected override Sensor CreateItem(Guid type) {
            return SetupElementFactory<Sensor>.Create(type);
        }

        /// <summary>Returns the persistence type for an item.</summary>
        /// <param name="item">An item.</param>
        /// <returns>The persistence type for the item.</returns>
        protected override Guid GetPersistenceType(Sensor item) {
            return SetupElementFactory<Sensor>.GetElementTypeIdentifier(item);
        }
    }
}
