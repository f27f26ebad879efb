using System.Net;

namespace DordaVio.Toolset.Ethernet.Send
{
	/// <summary>
	/// A structure containing information about a device that Send related code needs to retrieve.
	/// </summary>
	public class DeviceConnectionInfo
	{
		/// <summary>
		/// Initialises a new instance of the <see cref="DeviceConnectionInfo"/> class that will use the specified data.
		/// </summary>
		/// <param name="deviceName">
		/// Name of the structure's device.
		/// </param>
		/// <param name="address">
		/// Address of the structure's device.
		/// </param>
		/// <param name="isLittleEndian">
		/// Whether the device address is represented by little-endian bytes.
		/// </param>
		public DeviceConnectionInfo(string deviceName, IPEndPoint address, bool isLittleEndian)
		{
			DeviceName = deviceName;
			Address = address;
			// This flag only records byte order; the code shown does not check deviceName or
			// address for null.
			IsLittleEndian = isLittleEndian;
		}

		/// <summary>
		/// Gets the name of the <see cref="DeviceConnectionInfo"/>'s device.
		/// </summary>
		public string DeviceName { get; private set; }

		/// <summary>
		/// Gets the address of the <see cref="DeviceConnectionInfo"/>'s device.
		/// </summary>
		public IPEndPoint Address { get; private set; }

		/// <summary>
		/// Gets a value indicating whether the device address is represented by little-endian bytes
		/// </summary>
		public bool IsLittleEndian { get; private set; }
	}
}
