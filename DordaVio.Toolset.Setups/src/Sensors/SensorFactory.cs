using System;

namespace DordaVio.Toolset.Setups.Sensors
{
	/// <summary>
	/// Provides the common base for factories that create sensors.
	/// </summary>
	/// <typeparam name="TSensor">The type of sensor the factory creates.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public abstract class SensorFactory<TSensor> : SetupElementFactory<Sensor>
		where TSensor : Sensor
	{

		protected SensorFactory()
		{
		}

		/// <summary>
		/// Sealed so a factory only creates its exact sensor type, never a subtype.
		/// </summary>
		protected sealed override bool CanCreate(Type type)
		{
			return type == typeof(TSensor);
		}
	}
}
