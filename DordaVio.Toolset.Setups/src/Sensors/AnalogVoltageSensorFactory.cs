using System;
using System.Reflection;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups.Sensors
{
	/// <summary>
	/// A factory class that supplies analog voltage sensors.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	internal sealed class AnalogVoltageSensorFactory : SensorFactory<AnalogVoltageSensor>
	{
		/// <summary>
		/// The unique identifier for this factory.
		/// </summary>
		private static readonly Guid s_sensorType = new Guid( "{C7CE95E1-FBAA-474c-AAEF-175D122CBCCB}" );

		/// <summary>
		/// Prevents instantiation from outside this class.
		/// </summary>
		private AnalogVoltageSensorFactory( )
		{}

		/// <summary>
		/// Registers this factory with the setup system factory.
		/// </summary>
		public static void Register( )
		{
			// The registration is made under a fixed GUID. Keep that GUID stable so that stored
			// sensors of this type still resolve to this factory.
			Register( s_sensorType, new AnalogVoltageSensorFactory( ) );
		}

		/// <seealso cref="SetupElementFactory{TCategory}.RegisterLibraryCategory"/>
		protected override void RegisterLibraryCategory( )
		{
			// The category is derived from the AnalogVoltageInput type, so library items
			// compatible with that input are grouped under this sensor category.
			LibraryCategories.RegisterCategory(
				AnalogVoltageSensor.Category,
				SensorResources.AnalogVoltageInputCompatibleSensorCategory,
				MetadataSpecificApp.LoadImage(
					typeof( AnalogVoltageSensorFactory ).Assembly, "Sensors/Images/AnalogVoltageInputSensors.png" ) );
		}

		/// <seealso cref="SetupElementFactory{T}.Create"/>
		protected override Sensor Create( )
		{
			return new AnalogVoltageSensor( );
		}

		/// <seealso cref="SetupElementFactory.Name"/>
		protected override string Name
		{
			get
			{
				return SensorResources.AnalogVoltageSensorTypeName;
			}
		}
	}
}
