/*
 * Registers the push button sensor type under a fixed Guid. It also supplies the library category,
 * the display name and the Create override that the base SensorFactory uses to build instances.
 */
using System;
using DordaVio.Toolset.Libraries;
namespace DordaVio.Toolset.Setups.Sensors
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class DigitalPushButtonSensorFactory : SensorFactory<DigitalPushButtonSensor>
    {
        private static readonly Guid s_sensorType = new Guid("{7F73D8C9-900D-453A-B345-AAB9671E2EB7}");

        /// <summary>
        /// The constructor is private, so instances come only from Register.
        /// </summary>
        private DigitalPushButtonSensorFactory()
            : base()
        {
        }

        /// <summary>
        /// Registers this sensor type with the SetupElement model.
        /// </summary>
        /// <remarks>Must be called exactly once in order for model to be able to recognize this sensor.</remarks>
       public static void Register()
        {
            Register(s_sensorType, new DigitalPushButtonSensorFactory());
        }

        protected override void RegisterLibraryCategory()
        {
            // The category Guid is derived from the DigitalLevelInput type, not from the sensor
            // type.
            LibraryCategories.RegisterCategory(DigitalPushButtonSensor.Category, SensorResources.DigitalLevelInputCompatibleSensorCategory,
                                                global::DordaVio.Toolset.MetadataSpecificApp.LoadImage(typeof(DigitalPushButtonSensorFactory).Assembly, "Sensors/Images/DigitalLevelInputSensors.png"));
        }

        protected override Sensor Create()
        {
            // This goes through the internal constructor, which builds the one-button group and
            // both input requirements.
            return new DigitalPushButtonSensor();
        }

        protected override string Name
        {
            get
            {
                return SensorResources.DigitalPushButtonSensorTypeName;
            }
        }
    }
}
