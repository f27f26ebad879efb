namespace DordaVio.Toolset.Shell
{
    using System;
    using System.Globalization;
    using System.IO;
    using DordaVio.Toolset.DataSets;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Offload;
    using DordaVio.Toolset.PropertyDatabases;
    using DordaVio.Toolset.RemovableStorage;

    /// <summary>
    /// What the offload of an outing from a removable logging unit (RLU) card needs from the shell: the user's
    /// offload options (where files go, the session, the short outing threshold, whether deleted outings show), the
    /// cache of PC private data sets that decode the card's data, the channel database, the metadata cache, and the
    /// device names and categories.
    /// </summary>
    public sealed class RluOffloadSettings : IOffloadSettings, IDisposable
    {
        /// <summary>
        /// The folder, under the folder of an offloaded file, that scrutineering offloads go to.
        /// </summary>
        private const string s_scrutineeringFolderName = "Scrutineering";

        private readonly OffloadOptions m_offloadOptions;
        private readonly PCPrivateDataSetCache m_pcPrivateDataSetCache;
        private readonly IDeviceNameCache m_deviceNameCache;
        private readonly IDeviceCategoryCache m_deviceCategoryCache;

        public RluOffloadSettings(OffloadOptions offloadOptions, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase,
            MetadataCache metadataCache, IDeviceNameCache deviceNameCache, IDeviceCategoryCache deviceCategoryCache)
        {
            m_offloadOptions = offloadOptions ?? throw new ArgumentNullException(nameof(offloadOptions));
            m_pcPrivateDataSetCache = pcPrivateDataSetCache ?? throw new ArgumentNullException(nameof(pcPrivateDataSetCache));
            ChannelDatabase = channelDatabase ?? throw new ArgumentNullException(nameof(channelDatabase));
            MetadataCache = metadataCache ?? throw new ArgumentNullException(nameof(metadataCache));
            m_deviceNameCache = deviceNameCache ?? throw new ArgumentNullException(nameof(deviceNameCache));
            m_deviceCategoryCache = deviceCategoryCache ?? throw new ArgumentNullException(nameof(deviceCategoryCache));

            m_offloadOptions.ShortOutingThresholdSecondsChanged += OffloadOptions_ShortOutingThresholdSecondsChanged;
        }

        public event EventHandler ShortOutingDurationChanged;

        public IChannelDatabase ChannelDatabase { get; }

        public bool IncludeDeletedOutings => m_offloadOptions.ShowDeletedOutings;

        public MetadataCache MetadataCache { get; }

        /// <summary>
        /// Gets the display name of a device by its metadata name; the name itself when none is known.
        /// </summary>
        public string GetDisplayName(string deviceName)
        {
            string displayName = string.IsNullOrEmpty(deviceName) ? null : m_deviceNameCache.GetDeviceName(deviceName);
            return string.IsNullOrEmpty(displayName) ? deviceName : displayName;
        }

        /// <summary>
        /// Gets the file an outing is offloaded to: the path the offload options make of it; a scrutineering offload
        /// goes to a Scrutineering folder under that path's folder.
        /// </summary>
        public string GetOffloadFilePath(OutingInformation outingInfo, bool isScrutineering)
        {
            string filePath = m_offloadOptions.GeneratePdsFilePath(outingInfo);
            return isScrutineering
                ? Path.Combine(Path.GetDirectoryName(filePath) ?? string.Empty, s_scrutineeringFolderName, Path.GetFileName(filePath))
                : filePath;
        }

        /// <summary>
        /// Gets the PC private data sets of a setup from the cache; null when they are not cached.
        /// </summary>
        public IDataSetStore GetPCPrivateStore(Guid setupIdentifier)
        {
            return m_pcPrivateDataSetCache.TryOpenDataSetRead(setupIdentifier, out Stream stream)
                ? DataSetStoreOperations.GetPCPrivateDataSetStore(stream)
                : null;
        }

        public void CachePCPrivateData(Guid setupId, Stream stream)
        {
            m_pcPrivateDataSetCache.CopyDataSetIn(setupId, stream);
        }

        public bool IsPCPrivateDataSetCached(Guid setupId)
        {
            return m_pcPrivateDataSetCache.Contains(setupId);
        }

        /// <summary>
        /// Describes an outing of a card for its offloaded file: the outing's own properties, the current session of
        /// the offload options, the device category given (else the default category of the device's metadata) and
        /// the details of the system that recorded it.
        /// </summary>
        public OutingInformation GenerateOutingInfo(IOuting outing, OutingRecordChunk outingRecordChunk, IDataSetStore pcPrivateStore, string deviceCategory,
            string metadataName)
        {
            if (outing == null)
            {
                throw new ArgumentNullException(nameof(outing));
            }

            if (outingRecordChunk == null)
            {
                throw new ArgumentNullException(nameof(outingRecordChunk));
            }

            return new OutingInformation
            {
                Name = outing.Name,
                Id = outing.Id,
                Location = outing.Location,
                DeviceCategory = string.IsNullOrEmpty(deviceCategory) ? m_deviceCategoryCache.ObtainDefaultDeviceCategory(metadataName) : deviceCategory,
                ShortComment = outing.ShortComment,
                LongComment = outing.LongComment,
                UserComment = outing.UserComment,
                OutingNumber = outing.OutingNumber,
                SessionNumber = m_offloadOptions.Session,
                SystemDetails = GetSystemDetails(outingRecordChunk, pcPrivateStore, metadataName),
                StaticTest = outing.IsStaticTest,
                IsTelemetryOuting = false,
                IsRemoteOffload = true,
                OutingCreationTime = outing.StartTime,
            };
        }

        /// <summary>
        /// Gets whether an outing is shorter than the threshold of the offload options.
        /// </summary>
        public bool IsShortOuting(TimeSpan duration)
        {
            return duration.TotalSeconds < m_offloadOptions.ShortOutingThresholdSeconds;
        }

        public void Dispose()
        {
            m_offloadOptions.ShortOutingThresholdSecondsChanged -= OffloadOptions_ShortOutingThresholdSecondsChanged;
        }

        private string GetSystemDetails(OutingRecordChunk outingRecordChunk, IDataSetStore pcPrivateStore, string metadataName)
        {
            string variant = string.Empty;
            string metadataVersion = string.Empty;
            if (pcPrivateStore != null)
            {
                var setupInformation = new SetupInformationDataSet(pcPrivateStore);
                if (setupInformation.IsValid)
                {
                    variant = setupInformation.Variant;
                    metadataVersion = setupInformation.MetadataVersion?.ToString() ?? string.Empty;
                }
            }

            return string.Format(CultureInfo.InvariantCulture, "Device: {0}; Metadata: {1} {2}; Variant: {3}; Serial number: {4}",
                GetDisplayName(outingRecordChunk.DeviceName), metadataName, metadataVersion, variant, outingRecordChunk.SerialNumber);
        }

        private void OffloadOptions_ShortOutingThresholdSecondsChanged(object sender, EventArgs e)
        {
            ShortOutingDurationChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
