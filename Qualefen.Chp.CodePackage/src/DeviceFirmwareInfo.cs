using System;
using System.Collections.Generic;
using System.IO;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Device compatibility and firmware information data access
    /// </summary>
    public class DeviceFirmwareInfo
    {
        /// <summary>
        /// Device name to which this component relates e.g. "ECU_A0001"
        /// </summary>
        private string m_deviceName;

        /// <summary>
        /// The device firmware version associated with this DeviceFirmwareInfo
        /// </summary>
        private System.Version m_deviceVersion;

        /// <summary>
        /// A list of compatible device names e.g. "ECU_A0001_v1"
        /// </summary>
        private IList<string> m_compatibleDeviceNames;

        /// <summary>
        /// A collection of firmware components indexed by product number e.g. "C1043"
        /// </summary>
        private IDictionary<string, string> m_firmwareComponents;



        // What version of the binary persistence format should we write?
        private static readonly int s_currentVersion = 1;


        /// <summary>
        /// Create a new device firmware information object.
        /// </summary>
        /// <param name="deviceName">The name of the device for which this object will describe device and firmware compatibility</param>
        /// <param name="deviceVersion">The version of the firmware which is specifically associated with this instance of deviceName</param>
        public DeviceFirmwareInfo(string deviceName, System.Version deviceVersion)
        {
            // A constructed instance stays writable; only one read from a stream is read-only.
            m_deviceName = deviceName;
            m_deviceVersion = deviceVersion;
            m_compatibleDeviceNames = new List<string>();
            m_firmwareComponents = new Dictionary<string, string>();
            IsReadOnly = false;
        }

        /// <summary>
        /// Constructor for reading from a persistence store.
        /// </summary>
        /// <param name="reader">The binary stream from which the object will be read.</param>
        public DeviceFirmwareInfo(BinaryReader reader)
        {
            // Order of reads: format version, name, device version, name list, component table. It
            // must match Save exactly.
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            // Older and equal format numbers are accepted; only a number above s_currentVersion,
            // currently 1, is rejected.
            if (reader.ReadInt32() > s_currentVersion)
            {
                throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceVersionTooNew);
            }
            m_deviceName = reader.ReadString();
            // System.Version throws if the stored string does not parse.
            m_deviceVersion = new System.Version(reader.ReadString());
            // Anything read back from a stream is frozen, so both Add overloads throw afterwards.
            IsReadOnly = true;

            m_compatibleDeviceNames = ReadCompatibleDeviceNames(reader);
            m_firmwareComponents = ReadFirmwareComponents(reader);
           
        }

        /// <summary>
        /// Writes the object to a persistence store.
        /// </summary>
        /// <param name="writer">The binary stream to which the object will be written.</param>
        public void Save(BinaryWriter writer)
        {
            // Writing a higher s_currentVersion makes older readers reject the data with
            // PersistenceVersionTooNewException.
            writer.Write(s_currentVersion);
            writer.Write(DeviceName);
            // DeviceVersion must not be null here, and BinaryWriter.Write rejects null strings for
            // the name and for each entry.
            writer.Write(DeviceVersion.ToString());
            // Each list is written as a count followed by its items; the read methods rely on that
            // prefix.
            writer.Write(m_compatibleDeviceNames.Count);
            foreach (string compatibleDeviceName in m_compatibleDeviceNames)
            {
                writer.Write(compatibleDeviceName);
            }
            writer.Write(m_firmwareComponents.Count);
            // Dictionary enumeration order is not defined, so the byte output may differ between
            // equal tables, but reading back gives the same contents.
            foreach (var component in m_firmwareComponents)
            {
                writer.Write(component.Key);
                writer.Write(component.Value);
            }
        }

        /// <summary>
        /// Gets the name of the ECU for which this object describes compatibility.
        /// </summary>
        public string DeviceName
        {
            get
            {
                return m_deviceName;
            }
        }

        /// <summary>
        /// Gets the version of the firmware on the device for which this object is specifically associated with
        /// according to the BPAK ECU metadata. 
        /// </summary>
        public System.Version DeviceVersion
        {
            get
            {
                return m_deviceVersion;
            }
        }

        /// <summary>
        /// Gets a list of ECU names with which the firmware described by this
        /// object is compatible, according to the BPAK ECU metadata.
        /// </summary>
        public IEnumerable<string> CompatibleDeviceNames
        {
            get
            {
                // After loading from a stream this is a ReadOnlyCollection; on a new instance it
                // is the live list, which callers could cast and change.
                return m_compatibleDeviceNames;
            }
        }

        /// <summary>
        /// Gets a table of firmware components indexed by product number e.g. "C1043".
        /// </summary>
        public IDictionary<string, string> FirmwareComponents
        {
            get
            {
                // The live dictionary is returned; after loading, IsReadOnly does not prevent
                // changes made directly through it.
                return m_firmwareComponents;
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether the object is read-only or not.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Adds an item to the list of compatible ECU names for the described firmware.
        /// </summary>
        /// <param name="compatibleName">The name of the ECU which is compatible with this device</param>
        public void Add(string compatibleName)
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException("Object is read-only.");
            }
            m_compatibleDeviceNames.Add(compatibleName);
        }

        /// <summary>
        /// Adds a product number and component combination to the described firmware's component list.
        /// </summary>
        /// <param name="productNumber">The product number which the component versions is associated with</param>
        /// <param name="component">The version information pertaining to this product number on the associated device</param>
        public void Add(string productNumber, string component)
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException("Object is read-only.");
            }
            // Dictionary.Add throws ArgumentException on a duplicate product number.
            m_firmwareComponents.Add(productNumber, component);
        }

        private IDictionary<string, string> ReadFirmwareComponents(BinaryReader reader)
        {
            // The count is used as capacity; a negative value throws ArgumentOutOfRangeException.
            int componentCount = reader.ReadInt32();
            Dictionary<string, string> components = new Dictionary<string, string>(componentCount);
            for (int index = 0; index < componentCount; index++)
            {
                string key = reader.ReadString();
                string value = reader.ReadString();
                // Duplicate keys in the stream throw, because Add is used, not the indexer.
                components.Add(key, value);
            }
            return components;
        }

        private IList<string> ReadCompatibleDeviceNames(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            List<string> deviceNames = new List<string>(count);
            for (int index = 0; index < count; index++)
            {
                deviceNames.Add(reader.ReadString());
            }
            // Wrapped read-only, to match IsReadOnly being true after a load.
            return deviceNames.AsReadOnly();
        }
    }
}
