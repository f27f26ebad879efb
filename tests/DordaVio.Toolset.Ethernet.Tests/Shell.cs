using System;
using System.IO;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry;
using DordaVio.Toolset.Telemetry.Service;
using Qualefen.Chp.Communication;
using Qualefen.Chp.FirmwareUpdate;

namespace DordaVio.Toolset.Ethernet.Tests
{
    /// <summary>
    /// Starts the Ethernet service as the shell starts it (its caches and options in a folder of
    /// their own), with discovery asking only the addresses given to AddDevice.
    /// </summary>
    internal sealed partial class Shell : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "EthernetTests" + Guid.NewGuid().ToString("N"));
        private readonly ChannelDatabase m_channelDatabase;
        private readonly TelemetryService m_telemetryService;

        /// <param name="standInMetadata">Whether the metadata cache holds the device stand-in's metadata
        /// (<see cref="StandInMetadata"/>), as after installing it: the cache is then that of the test run.</param>
        public Shell(bool standInMetadata = false)
        {
            // The program's application comes first (the offload service and its outings take its dispatcher).
            new System.Windows.Application();

            // The code's setting: discovery asks only the addresses given (the device stand-in on loopback).
            Properties.Settings.Default["UseSubnetDiscovery"] = false;

            Directory.CreateDirectory(m_folder);
            m_channelDatabase = new ChannelDatabase(InFolder("Channels.db"));
            var deviceNameCache = new DeviceNameCache(InFolder("DeviceNames.bin"));
            var diagnosticOptions = new DiagnosticOptions(InFolder("Diagnostics.xml"));
            MetadataCache = StandInMetadata.WithoutMonoWatcher(() => new MetadataCache(standInMetadata ? StandInMetadata.CacheFolder : Path.Combine(m_folder, "Metadata"), false,
                m_channelDatabase, deviceNameCache, diagnosticOptions, false));
            if (standInMetadata)
            {
                StandInMetadata.Install(MetadataCache, m_channelDatabase, diagnosticOptions);
            }
            // The shell passes the outing properties of its resources (a WPF resource); none here.
            var offloadOptions = new OffloadOptions(InFolder("Offload.xml"), null, false);
            var pcPrivateDataSetCache = new PCPrivateDataSetCache(Path.Combine(m_folder, "PCPrivate"));
            var deviceCategoryCache = new NoDeviceCategories();
            m_telemetryService = new TelemetryService(pcPrivateDataSetCache, m_channelDatabase, new TelemetryOptions(InFolder("Telemetry.xml"), false), offloadOptions, deviceCategoryCache);

            Service = new EthernetService(InFolder("EthernetService.bin"), deviceNameCache, pcPrivateDataSetCache, MetadataCache, m_channelDatabase, offloadOptions,
                new SynchronizedClocks(), m_telemetryService, new FirmwareCompatibilityCache(InFolder("Compatibility.bin")), new FirmwareComponentCache(InFolder("Components.bin")),
                deviceCategoryCache, false);
            Service.Start();
        }

        public EthernetService Service { get; }

        public MetadataCache MetadataCache { get; }

        public void Dispose()
        {
            Service.Dispose();
            MetadataCache.Dispose();
            m_telemetryService.Dispose();
            m_channelDatabase.Dispose();
            try
            {
                Directory.Delete(m_folder, true);
            }
            catch (IOException)
            {
            }
        }

        private string InFolder(string name) => Path.Combine(m_folder, name);

        /// <summary>
        /// The shell's connection options, with the PC's clock given to the devices.
        /// </summary>
        private sealed class SynchronizedClocks : IConnectionOptions
        {
            public bool SynchronizePCAndDeviceClocks => true;
        }

        /// <summary>
        /// The shell's device category cache, with no categories known.
        /// </summary>
        private sealed class NoDeviceCategories : IDeviceCategoryCache
        {
            public string ObtainDefaultDeviceCategory(string metafileName) => string.Empty;

            public event EventHandler CacheUpdated { add { } remove { } }

            public void Add(string metafileName, string deviceCategory) { }
        }
    }
}
