using System;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// Contains information about a detected ECU. 
    /// </summary>
    [Serializable]
    public class EthernetDeviceComponent : MarshalByRefObject, IDeviceComponent, IMarshalByRefObject, Qualefen.Chp.Communication.Connectivity.IFirmwareUpdateDeviceComponent, ISerializable, IEquatable<EthernetDeviceComponent>
    {
        // Current persistence version of this class.
        private const int s_currentVersion = 1;
        /// <summary>
        /// These key names are the persisted format. Renaming one stops data saved under the old
        /// name from being read back.
        /// </summary>
        private const string s_versionSerializationKey = "Version";
        private const string s_nameSerializationKey = "Name";
        private const string s_versionDescriptionSerializationKey = "VersionDescription";
        private const string s_majorVersionSerializationKey = "MajorVersion";
        private const string s_minorVersionSerializationKey = "MinorVersion";
        private const string s_buildVersionSerializationKey = "BuildVersion";
        private const string s_patchVersionSerializationKey = "PatchVersion";

        /// <summary>
        /// No argument is checked here. A null Version is stored as given, and GetObjectData later
        /// reads its parts directly.
        /// </summary>
        internal EthernetDeviceComponent(string name, string versionDescription, Version version)
        {
            Name = name;
            VersionDescription = versionDescription;
            Version = version;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EthernetDeviceComponent" /> class using the specified serialized data.
        /// </summary>
        /// <param name="info">The object to populate with serialized data.</param>
        /// <param name="context">The destination for the deserialized object.</param>
        /// <exception cref="ArgumentNullException"><paramref name="info"/> is null</exception>
        protected EthernetDeviceComponent(SerializationInfo info, StreamingContext context)
        {
            // Check arguments
            if (info == null) throw new ArgumentNullException("info");

            // Check version
            if (info.GetInt32(s_versionSerializationKey) > s_currentVersion)
                throw new System.IO.IOException(Properties.Resources.Exception_DeviceComponentDiscoveryPersistenceTooNew);

            // SerializationInfo throws SerializationException when a key is missing, so every key
            // written by GetObjectData must be present.
            Name = info.GetString(s_nameSerializationKey);
            VersionDescription = info.GetString(s_versionDescriptionSerializationKey);

            var majorVersion = info.GetInt32(s_majorVersionSerializationKey);
            var minorVersion = info.GetInt32(s_minorVersionSerializationKey);
            var buildVersion = info.GetInt32(s_buildVersionSerializationKey);
            var patchVersion = info.GetInt32(s_patchVersionSerializationKey);

            // PatchVersion becomes the fourth Version component, mirroring how Revision is written
            // in GetObjectData.
            Version = buildVersion < 0 ? new Version(majorVersion, minorVersion)
                : patchVersion < 0 ? new Version(majorVersion, minorVersion, buildVersion)
                : new Version(majorVersion, minorVersion, buildVersion, patchVersion);
        }

        /// <summary>
        /// Populates a <see cref="SerializationInfo" /> with the data needed to serialize the target object.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo" /> to populate with data.</param>
        /// <param name="context">The destination for this serialization.</param>
        /// <exception cref="ArgumentNullException"><paramref name="info"/> is null</exception>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Check arguments
            if (info == null) throw new ArgumentNullException("info");

            // The persistence version is written alongside the data so readers can reject anything
            // newer than they understand. Raise s_currentVersion whenever the set of keys or their
            // meaning changes; data with an equal or lower number is still accepted.
            info.AddValue(s_versionSerializationKey, s_currentVersion);

            info.AddValue(s_nameSerializationKey, Name);
            info.AddValue(s_versionDescriptionSerializationKey, VersionDescription);

            // Version is stored as four separate integers rather than as one object.
            info.AddValue(s_majorVersionSerializationKey, Version.Major);
            info.AddValue(s_minorVersionSerializationKey, Version.Minor);
            info.AddValue(s_buildVersionSerializationKey, Version.Build);
            // Revision is saved under the PatchVersion key. The constructor reads that key back
            // into the fourth Version component.
            info.AddValue(s_patchVersionSerializationKey, Version.Revision);
        }

        /// <summary>
        /// Gets the unique name associated with the hardware component.
        /// </summary>
        public String Name { get; internal set; }

        /// <summary>
        /// Gets a string describing the hardware version.
        /// </summary>
        public String VersionDescription { get; private set; }

        /// <summary>
        /// Gets the version of the hardware.
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// Retrieves the current lifetime service object that controls the lifetime policy for this instance.
        /// </summary>       
        public ILease GetLifetimeServiceAsILease() { return GetLifetimeService() as ILease; }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>       
        public bool Equals(EthernetDeviceComponent other) { return
                (other != null) && (Name == other.Name) &&
                (VersionDescription == other.VersionDescription) &&
                (Version == other.Version); }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>        
        public override bool Equals(object obj) => Equals(obj as EthernetDeviceComponent);

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>        
        public override int GetHashCode() => (Name != null ? Name.GetHashCode() : 0) ^
                (VersionDescription != null ? VersionDescription.GetHashCode() : 0) ^
                (Version != null ? Version.GetHashCode() : 0);
    }
}
