using System;

namespace DordaVio.Toolset.Setups.Sensors
{
	/// <summary>
	/// Specifies the imported sensord state.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(SensorResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum ImportedSensorState
	{
		/// <summary>
		/// Sensor has been imported from a foreign source.
		/// </summary>
		Imported,
		/// <summary>
		/// Sensor has an overwrite state.
		/// </summary>
		Overwrite,
		/// <summary>
		/// Sensor has an undefined input state.
		/// </summary>
		UndefinedInput,
	}

	/// <summary>
	/// Specifies the push button switching mode.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(SensorResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum PushButtonSwitchingMode
	{
		/// <summary>
		/// Pushbuttons switches to ground.
		/// </summary>
		ToGround,
		/// <summary>
		/// Pushbuttons switches to battery.
		/// </summary>
		ToBattery
	}
}
