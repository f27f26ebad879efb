/*
 * Registers a single shared factory under a fixed sensor type GUID and supplies what the sensor
 * factory base needs: creating a new ThermocoupleSensor, a display name from resources and a
 * library category with an image. The private constructor means instances only come from Register.
 */
using System;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors {

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class ThermocoupleSensorFactory : SensorFactory<ThermocoupleSensor> {
        private ThermocoupleSensorFactory () {
        }

        public static void Register () {
            SetupElementFactory<Sensor>.Register(s_sensorType, new ThermocoupleSensorFactory());
        }

        protected override void RegisterLibraryCategory () {
            // The category is keyed by ThermocoupleSensor.Category, so these sensors are listed
            // with thermocouple-compatible inputs.
            LibraryCategories.RegisterCategory(
                ThermocoupleSensor.Category,
                SensorResources.ThermcoupleInputCompatibleSensorCategory,
                MetadataSpecificApp.LoadImage(
                    typeof(ThermocoupleSensorFactory).Assembly,
                    "Sensors/Images/ThermocoupleInputSensors.png"
                )
            );
        }

        protected override Sensor Create () {
            return new ThermocoupleSensor();
        }

        protected override string Name {
            get {
                return SensorResources.ThermcoupleSensorTypeName;
            }
        }
        
        private static readonly Guid s_sensorType = new Guid(
            "{FACFAD15-706A-401b-A414-C1F7B2E20A5D}"
        );
    }
}
