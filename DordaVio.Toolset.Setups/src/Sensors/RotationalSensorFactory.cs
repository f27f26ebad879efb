/*
 * Builds a factory that creates RotationalSensor instances, registers it under a fixed sensor type
 * identifier, and supplies the display name and the library category and image used for these
 * sensors.
 */
using System;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio;

namespace DordaVio.Toolset.Setups.Sensors
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	internal sealed class RotationalSensorFactory : SensorFactory<RotationalSensor>
	{
		#region Data Members
		static readonly Guid s_sensorType = new Guid("{208CE807-B816-4682-94BA-A805B8E46E1E}");
		#endregion // Data Members

		#region Constructor
		RotationalSensorFactory()
		{
		}
		#endregion // Constructor

		#region Methods
		/// <summary>
		/// Because the constructor is private, this is the only way the factory gets created and
		/// handed to the base registration.
		/// </summary>
		public static void Register()
		{
			// the sensors library has been changed, so we need to register a matching factory
			Register(s_sensorType, new RotationalSensorFactory());
		}

		protected override void RegisterLibraryCategory()
		{
			LibraryCategories.RegisterCategory(
				RotationalSensor.Category, 
				SensorResources.DigitalPulseInputCompatibleSensorCategory, 
				MetadataSpecificApp.LoadImage(typeof(RotationalSensorFactory).Assembly, "Sensors/Images/DigitalPulseInputSensors.png"));
		}
		#endregion // Methods

		#region Properties
		protected override Sensor Create()
		{
			// Each call returns a new sensor instance.
			return new RotationalSensor();
		}

		protected override string Name
		{
			get { return SensorResources.RotationalSensorTypeName; }
		}
		#endregion // Properties
	}
}
