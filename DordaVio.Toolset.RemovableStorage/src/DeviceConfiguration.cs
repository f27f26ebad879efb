using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// The configuration of one logging file (.rlu) on a removable storage device: the device that logs into
    /// it, how much of the card it takes, and how the file is divided.
    /// </summary>
    public sealed class DeviceConfiguration
    {
        private string m_deviceName;
        private StorageAllocationType m_storageAllocationType;

        internal DeviceConfiguration(uint chunkSize)
        {
            ChunkSize = chunkSize;
            SetupRecordChunkCount = 16;
            SetupDataChunkCount = 2048;
            StandardLoggerCount = 1;
            MaximumStandardLoggerOutingRecordCount = 256;
            MaximumScrutineeringLoggerOutingRecordCount = 64;
            SetupFiles = new ReadOnlyCollection<SetupFile>(new[]
            {
                new SetupFile(DataSetStoreOperations.CapabilitiesDataSetName),
                new SetupFile(DataSetStoreOperations.MetadataDataSetName),
                new SetupFile(DataSetStoreOperations.PCPrivateDataSetName),
            });
        }

        /// <summary>
        /// Gets or sets the name of the device that logs into the file.
        /// </summary>
        public string DeviceName
        {
            get { return m_deviceName; }
            set
            {
                if (m_deviceName != value)
                {
                    m_deviceName = value;
                    DeviceNameChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raised when <see cref="DeviceName"/> changes.
        /// </summary>
        public event EventHandler DeviceNameChanged;

        /// <summary>
        /// Gets the name of the variant (capabilities token) the device logs with; null for none.
        /// </summary>
        public string VariantName { get; private set; }

        /// <summary>
        /// Gets the version of the variant; null for none.
        /// </summary>
        public Version VariantVersion { get; private set; }

        /// <summary>
        /// Sets the variant the device logs with (a null name for none).
        /// </summary>
        public void SetVariant(string variantName, Version variantVersion)
        {
            VariantName = string.IsNullOrEmpty(variantName) ? null : variantName;
            VariantVersion = VariantName == null ? null : variantVersion;
        }

        /// <summary>
        /// Gets or sets how the file's size is chosen.
        /// </summary>
        public StorageAllocationType StorageAllocationType
        {
            get { return m_storageAllocationType; }
            set
            {
                if (m_storageAllocationType != value)
                {
                    m_storageAllocationType = value;
                    StorageAllocationTypeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raised when <see cref="StorageAllocationType"/> changes.
        /// </summary>
        public event EventHandler StorageAllocationTypeChanged;

        /// <summary>
        /// Gets or sets the file size in GiB for <see cref="RemovableStorage.StorageAllocationType.Fixed"/>.
        /// </summary>
        public double FixedSizeInGiB { get; set; }

        /// <summary>
        /// Gets or sets the share of the card, 0 to 100, for <see cref="RemovableStorage.StorageAllocationType.Percentage"/>.
        /// </summary>
        public double Percentage { get; set; }

        /// <summary>
        /// Gets the chunk size in bytes.
        /// </summary>
        public uint ChunkSize { get; internal set; }

        /// <summary>
        /// Gets the size of the file in chunks, as last worked out by the collection.
        /// </summary>
        public uint AllocatedChunks { get; internal set; }

        /// <summary>
        /// Gets the device that logs into the file; null while no device name is set.
        /// </summary>
        public SourceDeviceInfo SourceDeviceInfo => string.IsNullOrEmpty(DeviceName) ? null : new SourceDeviceInfo(DeviceName);

        /// <summary>
        /// Gets the number of setup record chunks.
        /// </summary>
        public uint SetupRecordChunkCount { get; internal set; }

        /// <summary>
        /// Gets the number of setup data chunks.
        /// </summary>
        public uint SetupDataChunkCount { get; internal set; }

        /// <summary>
        /// Gets the setup files that the logger stores on the card.
        /// </summary>
        public IEnumerable<SetupFile> SetupFiles { get; internal set; }

        /// <summary>
        /// Gets the number of standard loggers.
        /// </summary>
        public uint StandardLoggerCount { get; internal set; }

        /// <summary>
        /// Gets the share of the logging space, from 0 up to but not including 1, that the scrutineering logger takes.
        /// </summary>
        public double ScrutineeringFraction { get; internal set; }

        /// <summary>
        /// Gets the number of outing records of each standard logger.
        /// </summary>
        public uint MaximumStandardLoggerOutingRecordCount { get; internal set; }

        /// <summary>
        /// Gets the number of outing records of the scrutineering logger.
        /// </summary>
        public uint MaximumScrutineeringLoggerOutingRecordCount { get; internal set; }
    }
}
