namespace DordaVio.Toolset.Ethernet.Discovery
{
	/// <summary>
	/// Internal class containing the presence information of an ancillary device.
	/// </summary>
	[System.Serializable]
	internal class AncillaryDevicePresenceDetails : System.Runtime.Serialization.ISerializable, Qualefen.Chp.Communication.Discovery.ILegacyAncillaryDevicePresenceDetails
	{
		/// <summary>
		/// Key for serialization property containing the serialization format version.
		/// </summary>
		private const string s_versionSerializationKey = "Version";


		/// <summary>
		/// Key for serialization property containing the device name.
		/// </summary>
		private const string s_nameSerializationKey = "Name";


		/// <summary>
		/// Key for serialization property containing the device IP Address.
		/// </summary>
		private const string s_ipAddressSerializationKey = "IPAddress";


		/// <summary>
		/// Key for serialization property containing the associated device name.
		/// </summary>
		private const string s_associatedDeviceNameSerializationKey = "AssociatedDeviceName";

		/// <summary>
		/// Key for serialization property containing the associated device serial number.
		/// </summary>
		private const string s_associatedDeviceSerialNumberSerializationKey = "AssociatedSerialNumber";


		/// <summary>
		/// Key for serialization property containing the local IP Address.
		/// </summary>
		private const string s_localIPAddressSerializationKey = "LocalIPAddress";


		/// <summary>
		/// Key for serialization property containing the OS port number.
		/// </summary>
		private const string s_osPortSerializationKey = "OSPort";


		/// <summary>
		/// Key for serialization property containing the connectivity port number.
		/// </summary>
		private const string s_keepAlivePortSerializationKey = "KeepAlive";


		/// <summary>
		/// Key for serialization property indicating whether or not a connection to the device should be established.
		/// </summary>
		private const string s_connectToDeviceSerializationKey = "ConnectToDevice";


		/// <summary>
		/// Key for serialization property indicating whether the device's byte ordering is little endian or big endian.
		/// </summary>
		private const string s_isLittleEndianSerializationKey = "IsLittleEndian";


		/// <summary>
		/// Key for serialization property indicating whether or not the device is an auxiliary device.
		/// </summary>
		private const string s_isAuxiliarySerializationKey = "IsAuxiliary";


		/// <summary>
		/// The version of the serialization that generates the serialization data provided in this class (this class can only handle
		/// serialization versions below or equal to this version number).
		/// </summary>
		private const int s_persistenceVersion = 1;

		#region ISerializable Support


		/// <summary>
		/// Creates a new object based on the serialization information container.
		/// </summary>
		/// <param name="info">
		/// Serialization information used to persist settings for later use.
		/// </param>
		/// <param name="context">
		/// Streaming context used to persist settings for later use.
		/// </param>
		protected AncillaryDevicePresenceDetails(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
			: base()
		{
			// Data written by a newer format version is rejected, and data at or below version 1
			// is read. Every key is required: a missing key makes the Get call throw
			// SerializationException.
			if (info.GetInt32(s_versionSerializationKey) > s_persistenceVersion)
			{
				throw new System.Runtime.Serialization.SerializationException(Properties.Resources.Exception_DeviceDiscoveryPersistenceTooNew);
			}

			Name = info.GetString(s_nameSerializationKey);
			IPAddress = (System.Net.IPAddress)info.GetValue(s_ipAddressSerializationKey, typeof(System.Net.IPAddress));
			OSPort = info.GetInt32(s_osPortSerializationKey);

			LocalIPAddress = (System.Net.IPAddress)info.GetValue(s_localIPAddressSerializationKey, typeof(System.Net.IPAddress));

			// Only the port is persisted for the connectivity endpoint. Its address is always
			// rebuilt from the device IP address, so the two cannot differ after a restore.
			ConnectivityEndPoint = new System.Net.IPEndPoint(IPAddress, info.GetInt32(s_keepAlivePortSerializationKey));
			ConnectToDevice = info.GetBoolean(s_connectToDeviceSerializationKey);

			IsLittleEndian = info.GetBoolean(s_isLittleEndianSerializationKey);
			IsAuxiliary = info.GetBoolean(s_isAuxiliarySerializationKey);

			AssociatedDeviceName = info.GetString(s_associatedDeviceNameSerializationKey);
			AssociatedDeviceSerialNumber = info.GetInt32(s_associatedDeviceSerialNumberSerializationKey);
		}


		/// <summary>
		/// Sets the information object with all of the data required to persist the state of the device details.
		/// </summary>
		/// <param name="info">
		/// The object to populate with the persistence information.
		/// </param>
		/// <param name="context">
		/// The streaming context.
		/// </param>
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// Values are written under the same keys the deserialising constructor reads. Adding a
			// field needs a new version number, and older data then needs handling for the missing
			// key.
			info.AddValue(s_versionSerializationKey, s_persistenceVersion);
			info.AddValue(s_nameSerializationKey, Name);
			info.AddValue(s_ipAddressSerializationKey, IPAddress, typeof(System.Net.IPAddress));
			info.AddValue(s_osPortSerializationKey, OSPort);
			info.AddValue(s_localIPAddressSerializationKey, LocalIPAddress, typeof(System.Net.IPAddress));
			// ConnectivityEndPoint must be non-null here, or this line throws.
			info.AddValue(s_keepAlivePortSerializationKey, ConnectivityEndPoint.Port);
			info.AddValue(s_connectToDeviceSerializationKey, ConnectToDevice);
			info.AddValue(s_isLittleEndianSerializationKey, IsLittleEndian);
			info.AddValue(s_isAuxiliarySerializationKey, IsAuxiliary);
			info.AddValue(s_associatedDeviceNameSerializationKey, AssociatedDeviceName);
			info.AddValue(s_associatedDeviceSerialNumberSerializationKey, AssociatedDeviceSerialNumber);
		}

		#endregion ISerializable Support


		/// <summary>
		/// Gets the IP Address for the ancillary device.
		/// </summary>
		/// <value>
		/// The IP Address for the ancillary device.
		/// </value>
		public System.Net.IPAddress IPAddress
		{
			get;
			private set;
		}


		/// <summary>
		/// Gets the port number used for inter-device communication (e.g. offload).
		/// </summary>
		/// <value>
		/// The port number used for inter-device communication.
		/// </value>
		public int OSPort
		{
			get;
			private set;
		}


		/// <summary>
		/// Gets the local IP Address of the interface that received the presence message.
		/// </summary>
		/// <value>
		/// The local IP Address of the interface that received the presence message.
		/// </value>
		public System.Net.IPAddress LocalIPAddress
		{
			get;
			private set;
		}


		/// <summary>
		/// Gets the endpoint used for the connectivity test.
		/// </summary>
		/// <value>
		/// The endpoint used for the connectivity test.
		/// </value>
		public System.Net.IPEndPoint ConnectivityEndPoint
		{
			get;
			private set;
		}


		/// <summary>
		/// Gets the name of the device.
		/// </summary>
		/// <value>
		/// The name of the device.
		/// </value>
		public string Name
		{
			get;
			private set;
		}


		/// <summary>
		/// Gets a value indicating whether a connection to the device should be established.
		/// </summary>
		/// <value>
		/// <strong>True</strong> if a connection to the device should be established, <strong>false</strong> if the devices
		/// information should be displayed.
		/// </value>
		public bool ConnectToDevice
		{
			get;
			private set;
		}


		/// <summary>
		/// Gets a value indicating whether the device has little-endian byte ordering.
		/// </summary>
		/// <value>
		/// <strong>True</strong> if the device has little endian byte ordering, <strong>false</strong> specifies big-endian byte ordering.
		/// </value>
		public bool IsLittleEndian
		{
			get;
			private set;
		}


		/// <summary>
		/// Gets the name of the associated main device.
		/// </summary>
		/// <value>
		/// The name of the associated main device.
		/// </value>
		public string AssociatedDeviceName
		{
			get;
			private set;
		}


		/// <summary>
		/// Gets the serial number of the associated main device.
		/// </summary>
		/// <value>
		/// The serial number of the associated main device.
		/// </value>
		public int AssociatedDeviceSerialNumber
		{
			get;
			private set;
		}


		/// <summary>
		/// Gets a value indicating whether the device is auxiliary.
		/// </summary>
		/// <value>
		/// <strong>True</strong> if the device is auxiliary, <strong>false</strong> if it's not.
		/// </value>
		public bool IsAuxiliary
		{
			get;
			private set;
		}
	}
}
