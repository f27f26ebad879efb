/*
 * Creates AnalogPushButtonSensor instances for the setup element framework. Register files a
 * single factory instance under a fixed sensor type identifier. The library category it registers
 * uses the sensor's analog voltage input category, a resource name and an image loaded from this
 * assembly.
 */
using System.Reflection;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors
{
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	internal class AnalogPushButtonSensorFactory : SensorFactory<AnalogPushButtonSensor>
	{
		/// <summary>
		/// The constructor is private, so the only instance is the one Register creates.
		/// </summary>
		private AnalogPushButtonSensorFactory()
		{}

		public static void Register()
		{
            Register(s_sensorType, new AnalogPushButtonSensorFactory());
		}

		protected override void RegisterLibraryCategory()
		{
			// The category identifier is AnalogPushButtonSensor.Category, which comes from the
			// AnalogVoltageInput type.
			LibraryCategories.RegisterCategory(AnalogPushButtonSensor.Category,
                                               SensorResources.AnalogVoltageInputCompatibleSensorCategory,
												MetadataSpecificApp.LoadImage(typeof(AnalogPushButtonSensorFactory).GetTypeInfo().Assembly, "Sensors/Images/AnalogVoltageInputSensors.png"));
		}

        protected override Sensor Create()
		{
			return new AnalogPushButtonSensor();
		}

        protected override string Name
		{
			get
			{
				return SensorResources.AnalogPushButtonSensorTypeName;
			}
		}

        /// <summary>
        /// This is the fixed identifier under which Register files this factory.
        /// </summary>
        private static readonly System.Guid s_sensorType = new System.Guid("{45821633-AB2F-4A4E-B388-14E3E333603F}");
	}
}
