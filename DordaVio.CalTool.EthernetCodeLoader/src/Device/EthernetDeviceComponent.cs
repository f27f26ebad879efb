/*
 * Holds one firmware component's name, version text and parsed version. It uses value equality, so
 * merging device reports can tell an unchanged component from a new one.
 */
using System;


using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.Communication.OSMessages;

namespace DordaVio.CalTool.EthernetCodeLoader.Device
{
	[Serializable]
	public class EthernetDeviceComponent : IFirmwareUpdateDeviceComponent, IEquatable<EthernetDeviceComponent>
	{
		internal EthernetDeviceComponent(String name, String versionDescription, Version version)
		{
			this.Name = name;
			this.VersionDescription = versionDescription;
			this.Version = version;
		}

		public String Name { get; internal set; }

		public String VersionDescription { get; private set; }

		public Version Version { get; private set; }


		public Boolean Equals(EthernetDeviceComponent other)
		{
			// System.Version overloads ==, so two separately parsed equal versions compare as
			// equal.
			return other != null && this.Name == other.Name && this.VersionDescription == other.VersionDescription && this.Version == other.Version;
		}

		public override Boolean Equals(Object obj)
		{
			return this.Equals(obj as EthernetDeviceComponent);
		}

		public override Int32 GetHashCode()
		{
			// XORs the same three fields that Equals compares, using 0 for nulls, so equal
			// components hash alike.
			return (this.Name != null ? this.Name.GetHashCode() : 0) ^
			       (this.VersionDescription != null ? this.VersionDescription.GetHashCode() : 0) ^
			       (this.Version != null ? this.Version.GetHashCode() : 0);
		}
	}
}
