/*
 * Holds a device component's name, version text and Version, and is equal to another only when all
 * three values match.
 */
namespace Qualefen.Chp.Communication.Connectivity
{
    using System;

    [Serializable]
    public class DeviceComponent : IFirmwareUpdateDeviceComponent, IEquatable<DeviceComponent>
    {
        /// <summary>
        /// Internal, so only this assembly creates instances.
        /// </summary>
        internal DeviceComponent(string name, string versionDescription, Version version)
        {
            Name = name;
            VersionDescription = versionDescription;
            Version = version;
        }

        public string Name { get; private set; }

        public string VersionDescription { get; private set; }

        public Version Version { get; private set; }

        /// <summary>
        /// A null argument gives false; strings and Version compare by value.
        /// </summary>
        public bool Equals(DeviceComponent other)
        {
            return other != null && Name == other.Name && VersionDescription == other.VersionDescription && Version == other.Version;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a DeviceComponent becomes null here, so it compares unequal.
            return Equals(obj as DeviceComponent);
        }

        public override int GetHashCode()
        {
            // Null fields add 0 to the XOR, so equal instances hash alike.
            return (Name != null ? Name.GetHashCode() : 0) ^ (VersionDescription != null ? VersionDescription.GetHashCode() : 0) ^ (Version != null ? Version.GetHashCode() : 0);
        }
    }
}
