using System;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Marks the metadata assembly that describes the device: names the manifest resource of the assembly that holds
	/// the device description (a XAML <see cref="Device"/>), read by <see cref="SetupPackage.GetDeviceFromConfiguration"/>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
	public sealed class DeviceDescriptionLocationAttribute : Attribute
	{
		public DeviceDescriptionLocationAttribute(string resourceName)
		{
			if (string.IsNullOrEmpty(resourceName))
				throw new ArgumentNullException(nameof(resourceName));
			ResourceName = resourceName;
		}

		/// <summary>Gets the name of the manifest resource holding the device description.</summary>
		public string ResourceName { get; }
	}
}
