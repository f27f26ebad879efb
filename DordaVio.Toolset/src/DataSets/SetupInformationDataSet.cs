using System;
using System.IO;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// The PC private data set that describes the setup a device runs: its identifier, name,
    /// variant, when it was made, the device and metadata it was made for, and the device's byte
    /// order. A store without the data set gives an instance that is not valid.
    /// </summary>
    public sealed class SetupInformationDataSet
    {
        private const int s_currentVersion = 1;

        private const string s_datasetName = "SetupInfo";

        /// <summary>
        /// Creates setup information to be written with <see cref="CreateDataSet"/>.
        /// </summary>
        public SetupInformationDataSet(Guid setupIdentifier, string setupName, DateTime setupTime, string variant, int variantVersion,
            string deviceName, bool isLittleEndian, string metadataName, Version metadataVersion, string metafileName, bool metafileNameIsUsingDeviceName)
        {
            SetupIdentifier = setupIdentifier;
            SetupName = setupName ?? string.Empty;
            SetupTime = setupTime;
            Variant = variant ?? string.Empty;
            VariantVersion = variantVersion;
            DeviceName = deviceName ?? string.Empty;
            IsLittleEndian = isLittleEndian;
            MetadataName = metadataName ?? string.Empty;
            MetadataVersion = metadataVersion ?? new Version(0, 0);
            MetafileName = metafileName ?? string.Empty;
            MetafileNameIsUsingDeviceName = metafileNameIsUsingDeviceName;
            IsValid = true;
        }

        /// <summary>
        /// Reads the setup information from a PC private store.
        /// </summary>
        public SetupInformationDataSet(IDataSetStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            if (store.DataSets.TryGetValue(s_datasetName, out Stream stream))
            {
                stream.Seek(0, SeekOrigin.Begin);
                BinaryReader reader = new BinaryReader(stream);

                int version = reader.ReadInt32();
                if (version > s_currentVersion)
                {
                    throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
                }

                SetupIdentifier = reader.ReadGuid();
                SetupName = reader.ReadString();
                SetupTime = DateTime.FromBinary(reader.ReadInt64());
                Variant = reader.ReadString();
                VariantVersion = reader.ReadInt32();
                DeviceName = reader.ReadString();
                IsLittleEndian = reader.ReadBoolean();
                MetadataName = reader.ReadString();
                MetadataVersion = reader.ReadVersion();
                MetafileName = reader.ReadString();
                MetafileNameIsUsingDeviceName = reader.ReadBoolean();
                IsValid = true;
            }
        }

        /// <summary>
        /// Adds the data set to a store.
        /// </summary>
        public void CreateDataSet(IDataSetStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            Stream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(s_currentVersion);
            writer.Write(SetupIdentifier);
            writer.Write(SetupName);
            writer.Write(SetupTime.ToBinary());
            writer.Write(Variant);
            writer.Write(VariantVersion);
            writer.Write(DeviceName);
            writer.Write(IsLittleEndian);
            writer.Write(MetadataName);
            writer.Write(MetadataVersion);
            writer.Write(MetafileName);
            writer.Write(MetafileNameIsUsingDeviceName);

            stream.Seek(0, SeekOrigin.Begin);
            store.DataSets.Add(s_datasetName, stream);
        }

        /// <summary>
        /// Gets a value indicating whether the store held setup information.
        /// </summary>
        public bool IsValid { get; private set; }

        public Guid SetupIdentifier { get; private set; }

        public string SetupName { get; private set; }

        public DateTime SetupTime { get; private set; }

        public string Variant { get; private set; }

        public int VariantVersion { get; private set; }

        /// <summary>
        /// Gets the name of the device the setup was made for.
        /// </summary>
        public string DeviceName { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the device sends its data little-endian.
        /// </summary>
        public bool IsLittleEndian { get; private set; }

        public string MetadataName { get; private set; }

        public Version MetadataVersion { get; private set; }

        public string MetafileName { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the metafile is named after the device rather than by
        /// <see cref="MetafileName"/>.
        /// </summary>
        public bool MetafileNameIsUsingDeviceName { get; private set; }
    }
}
