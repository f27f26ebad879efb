using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Ethernet.Tests;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry;
using DordaVio.Toolset.Shell;
using DordaVio.Toolset.Shell.Devices;
using DordaVio.Toolset.Telemetry.Service;
using DordaVio.Toolset.Ethernet.CodeLoading;
using Qualefen.Chp.Communication;
using Qualefen.Chp.FirmwareUpdate;

namespace DordaVio.Toolset.Shell.Tests
{
    /// <summary>
    /// The services the shell creates at start (App.CreateShellViewModel): the Ethernet service with its caches and
    /// options, and the comms manager over its devices, all kept in a folder of their own, after the application (App,
    /// here a plain one: the offload service and its outings take its dispatcher).
    /// </summary>
    internal sealed class Shell : IDisposable
    {
        private readonly string m_folder;
        private readonly bool m_ownsFolder;
        private readonly ChannelDatabase m_channelDatabase;
        private readonly TelemetryService m_telemetryService;
        private readonly MetadataCache m_metadataCache;
        private readonly DeviceCategoryCache m_deviceCategoryCache;
        private readonly DeviceImageCache m_deviceImageCache;
        private readonly OffloadOptions m_offloadOptions;

        /// <summary>
        /// The code package store is a folder of the user's application data: here one of the tests' own.
        /// </summary>
        public static readonly string ApplicationData = Path.Combine(Path.GetTempPath(), "ShellTests.ApplicationData");

        static Shell()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ApplicationData);
        }

        public Shell()
            : this(Path.Combine(Path.GetTempPath(), "ShellTests" + Guid.NewGuid().ToString("N")), true)
        {
        }

        /// <summary>
        /// Starts the shell's services over the hidden store of an earlier run (the folder is left in place).
        /// </summary>
        public Shell(string folder, bool standInMetadata = false)
            : this(folder, false, standInMetadata)
        {
        }

        /// <summary>
        /// Starts the shell's services with the device stand-in's metadata installed, its metadata cache in the one folder
        /// of this process that holds it (see <see cref="StandInMetadata"/>; the metadata context is one per process).
        /// </summary>
        public Shell(bool standInMetadata)
            : this(Path.Combine(Path.GetTempPath(), "ShellTests" + Guid.NewGuid().ToString("N")), true, standInMetadata)
        {
        }

        private Shell(string folder, bool ownsFolder, bool standInMetadata = false)
        {
            new System.Windows.Application();
            // The Ethernet part's setting: discovery asks only the addresses given (the device stand-in on loopback),
            // never the machine's subnets. (Mono reads no application settings from the test's configuration file.)
            var ethernetSettings = (ApplicationSettingsBase)typeof(EthernetService).Assembly
                .GetType("DordaVio.Toolset.Ethernet.Properties.Settings", true).GetProperty("Default").GetValue(null);
            ethernetSettings["UseSubnetDiscovery"] = false;

            // As in the program, the awaits of the view models come back to the dispatcher of this thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherContext());

            m_folder = folder;
            m_ownsFolder = ownsFolder;
            Directory.CreateDirectory(m_folder);

            m_channelDatabase = new ChannelDatabase(InFolder("Channels.db"));
            var diagnosticOptions = new DiagnosticOptions(InFolder("Diagnostics.bin"));
            // The shell hands its options to each metadata domain, whose code sponsors their lease (the setup editor's
            // resource tracker does): the metadata runs in this domain here, so the options are marshalled as if handed
            // over. The first cache to make the process's one metadata context hands it these.
            RemotingServices.Marshal(diagnosticOptions);
            var deviceNameCache = new DeviceNameCache(InFolder(DeviceNameCache.HiddenFileName));
            m_metadataCache = new MetadataCache(standInMetadata ? StandInMetadata.CacheFolder : Path.Combine(m_folder, "Metadata"), false, m_channelDatabase, deviceNameCache, diagnosticOptions, false);
            if (standInMetadata)
            {
                StandInMetadata.Install(m_metadataCache, m_channelDatabase, diagnosticOptions);
            }
            // The shell passes the outing properties of its resources (a WPF resource); none here.
            var offloadOptions = m_offloadOptions = new OffloadOptions(InFolder("Offload.bin"), null, false);
            var telemetryOptions = new TelemetryOptions(InFolder("Telemetry.bin"), false);
            var connectionOptions = new ConnectionOptions(InFolder("Connection.bin"));
            m_deviceCategoryCache = new DeviceCategoryCache(InFolder("DeviceCategories.bin"), m_metadataCache);
            var pcPrivateDataSetCache = new PCPrivateDataSetCache(Path.Combine(m_folder, "PCPrivate"));
            m_telemetryService = new TelemetryService(pcPrivateDataSetCache, m_channelDatabase, telemetryOptions, offloadOptions, m_deviceCategoryCache);

            EthernetService = new EthernetService(InFolder("EthernetService.bin"), deviceNameCache, pcPrivateDataSetCache, m_metadataCache, m_channelDatabase,
                offloadOptions, connectionOptions, m_telemetryService, new FirmwareCompatibilityCache(InFolder("Compatibility.bin")),
                new FirmwareComponentCache(InFolder("Components.bin")), m_deviceCategoryCache, false);
            EthernetService.Start();

            CommsManager = new CommsManager(new[] { EthernetService.Devices.Cast<IDevice>() }, InFolder("CommsManager.bin"));
            m_telemetryService.CommsManager = CommsManager;
            DeviceNameCache = deviceNameCache;
            CodePackageCache = new CodePackageCache(InFolder("CodePackages.bin"));
            m_deviceImageCache = new DeviceImageCache(m_metadataCache);
        }

        public string Folder => m_folder;

        public EthernetService EthernetService { get; }

        public CommsManager CommsManager { get; }

        public DeviceNameCache DeviceNameCache { get; }

        public CodePackageCache CodePackageCache { get; }

        /// <summary>
        /// The devices section as the shell view model creates it.
        /// </summary>
        public DevicesSectionViewModel CreateDevicesSection()
        {
            return new DevicesSectionViewModel(EthernetService, CommsManager, DeviceNameCache, m_deviceImageCache, m_offloadOptions, CodePackageCache,
                m_deviceCategoryCache, StyledMessageBoxHelper.Instance);
        }

        public void Dispose()
        {
            m_deviceImageCache.Dispose();
            CodePackageCache.Dispose();
            CommsManager.Dispose();
            EthernetService.Dispose();
            m_telemetryService.Dispose();
            m_deviceCategoryCache.Dispose();
            m_channelDatabase.Dispose();
            if (m_ownsFolder)
            {
                try
                {
                    Directory.Delete(m_folder, true);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Runs the dispatcher of the calling thread (where the services live) until the condition holds, or the
        /// time is up: the Ethernet tests' fixture's, whose file these tests compile too.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int seconds) => Ethernet.Tests.Shell.PumpUntil(condition, seconds);

        /// <summary>
        /// Runs work with a device off the test thread, pumping its dispatcher meanwhile: waiting on the task could run
        /// it here, where the socket handler's awaits would come back to the dispatcher that waits.
        /// </summary>
        public static T RunOffThread<T>(Func<T> work, int seconds)
        {
            Task<T> task = Task.Run(work);
            Xunit.Assert.True(PumpUntil(() => task.IsCompleted, seconds));
            return task.Result;
        }

        public static void RunOffThread(Action work, int seconds)
        {
            RunOffThread(() =>
            {
                work();
                return true;
            }, seconds);
        }

        private string InFolder(string name) => Path.Combine(m_folder, name);

        /// <summary>
        /// What WPF's DispatcherSynchronizationContext does (Mono's is not implemented): it runs the posted work on the
        /// dispatcher it was made on.
        /// </summary>
        private sealed class DispatcherContext : SynchronizationContext
        {
            private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

            public override void Post(SendOrPostCallback d, object state) => m_dispatcher.BeginInvoke(DispatcherPriority.Normal, d, state);

            public override void Send(SendOrPostCallback d, object state) => m_dispatcher.Invoke(DispatcherPriority.Normal, d, state);

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
