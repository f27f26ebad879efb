/*
 * Registers the load cell sensor type under a fixed Guid. It also gives the library category, with
 * its image, the display name, and the Create override that builds new LoadCellSensor instances.
 */
using System;
using DordaVio.Toolset.Libraries;
namespace DordaVio.Toolset.Setups.Sensors
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class LoadCellSensorFactory : SensorFactory<LoadCellSensor>
    {
        /// <summary>
        /// This is the type identifier passed to Register.
        /// </summary>
        private static readonly Guid s_sensorType = new Guid("{84B3E03F-CE35-42C3-BA4C-03B4B534CA7B}");

        /// <summary>
        /// The constructor is private, so the only instance is the one Register creates.
        /// </summary>
        private LoadCellSensorFactory()
            : base()
        {
        }

        /// <summary>
        /// Registers this sensor type with the SetupElement model.
        /// </summary>
        /// <remarks>Must be called exactly once in order for model to be able to recognize this sensor.</remarks>
        public static void Register()
        {
            Register(s_sensorType, new LoadCellSensorFactory());
        }

        protected override void RegisterLibraryCategory()
        {
            // The category Guid comes from LoadCellSensor.Category, which is derived from the
            // LoadCellInput type.
            LibraryCategories.RegisterCategory(LoadCellSensor.Category, SensorResources.LoadCellInputCompatibleSensorCategory,
                                                global::DordaVio.Toolset.MetadataSpecificApp.LoadImage(typeof(LoadCellSensorFactory).Assembly, "Sensors/Images/LoadCellInputSensors.png"));
        }

        protected override Sensor Create()
        {
            // This uses the internal constructor, which sets the input requirement, the mV/V
            // sensor channel and the output requirement.
            return new LoadCellSensor();
        }

        protected override string Name
        {
            get
            {
                return SensorResources.LoadCellSensorTypeName;
            }
        }
    }
}
