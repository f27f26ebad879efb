using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DordaVio.Toolset.Actions;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;
using Stubs.Device;
using Xunit;

// The metadata context runs this when it is made (the cache's context scans the program folder, here the tests').
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Ethernet.Tests.StandInMetadata), nameof(DordaVio.Toolset.Ethernet.Tests.StandInMetadata.OnMetadataStartup))]

namespace DordaVio.Toolset.Ethernet.Tests
{
    /// <summary>
    /// The metadata of the device stand-in (stubs/Device, metafile "StandIn", version 1), as a
    /// device maker ships it: a metadata package installed into the Toolset's metadata cache, the
    /// device description a setup is made from (one module, whose node compiles the setup's PC
    /// private data sets and the data set naming the setup, see <see cref="DeviceSettings.SetupGuidDataSet"/>),
    /// the device context the metadata registers for a connected device, and its cloning of the device's
    /// settings (<see cref="Cloning"/>). The shell's tests compile this file too.
    /// </summary>
    public static class StandInMetadata
    {
        public static readonly MetadataKey Key = new MetadataKey(new DeviceSettings().MetafileName, new Version(new DeviceSettings().MetafileVersion, 0, 0, 0));

        /// <summary>
        /// The cache folder of every shell with the stand-in's metadata in this test run: the metadata
        /// context is one per process and keeps the package folder of the cache that made it.
        /// </summary>
        public static readonly string CacheFolder = Path.Combine(Path.GetTempPath(), "StandInMetadata-" + Process.GetCurrentProcess().Id);

        /// <summary>The channel the stand-in's setups log.</summary>
        public const string LoggedChannel = "Engine speed";

        /// <summary>The start of the outing <see cref="LogOuting"/> writes.</summary>
        public static readonly DateTime OutingStart = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        private static readonly object s_lock = new object();

        static StandInMetadata()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                try
                {
                    Directory.Delete(CacheFolder, true);
                }
                catch (IOException)
                {
                }
            };
        }

        /// <summary>
        /// Installs the package into the cache (at <see cref="CacheFolder"/>), as the metadata installer
        /// does, and makes the metadata context (the setups' element types, this metadata's device context).
        /// </summary>
        public static void Install(MetadataCache cache)
        {
            lock (s_lock)
            {
                // The shell's entry assembly lies in the program folder, where the context looks for
                // the assemblies it registers; under the test host there is none.
                typeof(MetadataCache).GetField("m_entryAssembly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cache, typeof(StandInMetadata).Assembly);

                if (!cache.ContainsSpecificMetadata(Key))
                {
                    string files = Directory.CreateDirectory(Path.Combine(CacheFolder + "-Package", "Files")).FullName;
                    File.WriteAllText(Path.Combine(files, "StandIn.txt"), "The device stand-in (stubs/Device).");
                    string packagePath = Path.Combine(CacheFolder + "-Package", "StandIn" + MetadataPackage.FileExtensionWithPeriod);
                    MetadataPackage.Create(packagePath, files, Key, Key.MetafileName, new DeviceSettings().IsLittleEndian, null);
                    using (MetadataPackage package = MetadataPackage.OpenRead(packagePath))
                    {
                        cache.Update(package);
                    }
                    Directory.Delete(CacheFolder + "-Package", true);
                }

                cache.DoCallback(Key, () => { });
            }
        }

        /// <summary>
        /// Registers the metadata's device context (run once, when the metadata context is made).
        /// </summary>
        public static void OnMetadataStartup()
        {
            MetadataDeviceContextFactory.Register((parameters, device) => new DeviceContext());
        }

        /// <summary>
        /// The description of the stand-in that a setup is made for.
        /// </summary>
        public static Device CreateDevice()
        {
            var device = new Device { Name = Key.MetafileName, MetadataName = Key.MetafileName, MetadataVersion = Key.AssemblyVersion.Major };
            device.Parameters = new DeviceParameters { DataSetContainingSetupGuid = new DeviceSettings().SetupGuidDataSet };
            device.Parameters.SystemRates.Add(100);
            device.Modules.Add(new SetupModule());
            return device;
        }

        /// <summary>
        /// Writes the PC private data sets of a stand-in setup: its information, its channel (logged,
        /// watchable), what it logs and, when given, the setup file (which an offload puts into the
        /// data file, and needs).
        /// </summary>
        public static void WritePCPrivate(IDataSetStore pcPrivate, Guid setupIdentifier, byte[] setupFile)
        {
            if (setupFile != null)
            {
                pcPrivate.DataSets.Add(DataSetStoreOperations.SetupDataSetName, new MemoryStream(setupFile));
            }

            new SetupInformationDataSet(setupIdentifier, "Stand-in setup", DateTime.UtcNow, string.Empty, 0, Key.MetafileName, new DeviceSettings().IsLittleEndian,
                Key.MetafileName, Key.AssemblyVersion, Key.MetafileName, false).CreateDataSet(pcPrivate);

            var channels = new ChannelInformationDataSet(setupIdentifier, null);
            channels.AddChannel(new ChannelInformation(LoggedChannel, 1, DataType.U16, Quantity.None, string.Empty, false, false, string.Empty, Enumerable.Empty<string>()) { IsAvailableForWatch = true });
            channels.CreateDataSet(pcPrivate);

            // LoggedChannelsDataSet, as the logging node of a device's metadata writes it.
            var logged = new MemoryStream();
            var writer = new BinaryWriter(logged);
            writer.Write(1);
            writer.Write(setupIdentifier.ToByteArray());
            writer.Write(1);
            writer.Write((ushort)new DeviceSettings().OffloadPort);
            writer.Write(string.Empty);
            writer.Write(1);
            writer.Write(LoggedChannel);
            writer.Write(true);
            logged.Position = 0;
            pcPrivate.DataSets.Add("LoggedChannels", logged);
        }

        /// <summary>
        /// Writes the files a stand-in logger holds for outing 1: one log file with four samples of the setup's channel
        /// (id 1, U16) 0.1 s apart from <see cref="OutingStart"/>, in the device's byte order, and the outing's rate,
        /// event and fast lap files.
        /// </summary>
        public static void LogOuting(string deviceFolder)
        {
            string logFolder = Directory.CreateDirectory(Path.Combine(deviceFolder, "var", "log")).FullName;
            var block = new MemoryStream();
            var writer = new ByteStreamWriter(block, new DeviceSettings().IsLittleEndian, true);
            writer.Write(1);
            writer.Write(OutingStart.ToPdsTicks());
            writer.Write(1000000L);
            writer.Write(4u);
            foreach (ushort value in new ushort[] { 1000, 2000, 3000, 4000 })
            {
                writer.Write(value);
            }

            File.WriteAllBytes(Path.Combine(logFolder, "01_001_00001.log"), block.ToArray());
            File.WriteAllText(Path.Combine(logFolder, "01_001.rate"), "Logger 01 Outing 001 Rate 10 Hz\r\n", System.Text.Encoding.ASCII);
            File.WriteAllBytes(Path.Combine(logFolder, "001.event"), new byte[0]);
            File.WriteAllBytes(Path.Combine(logFolder, "001.fast"), new byte[0]);
        }

        /// <summary>
        /// Stores a PC private data set on a device, packed as the Toolset packs a store.
        /// </summary>
        public static void StorePCPrivate(IPAddress device, IDataSetStore pcPrivate)
        {
            var packed = new MemoryStream();
            using (Package package = Package.Open(packed, FileMode.Create, FileAccess.ReadWrite))
            {
                foreach (string name in pcPrivate.DataSets)
                {
                    PackagePart part = package.CreatePart(PackUriHelper.CreatePartUri(new Uri(Uri.EscapeDataString(name), UriKind.Relative)), DataSetStore.PackedDataSetContentType);
                    using (Stream partStream = part.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        pcPrivate.DataSets[name].Position = 0;
                        pcPrivate.DataSets[name].CopyTo(partStream);
                    }
                }
            }

            var message = new StoreDataSetMessage { DataSetName = DataSetStoreOperations.PCPrivateDataSetName };
            message.SetData(packed.ToArray());
            Exchange(device, message);
        }

        /// <summary>
        /// Sends a data set message to a device and returns its answer.
        /// </summary>
        public static DataSetResponseMessage Exchange(IPAddress device, DataSetMessage message)
        {
            using (var handler = new AsyncDataSetSocketHandler(new IPEndPoint(device, new DeviceSettings().OSPort), TimeSpan.FromSeconds(10), new DeviceSettings().IsLittleEndian))
            {
                Assert.Equal(SocketHandlerResult.Succeeded, handler.Connect(CancellationToken.None, new ManualResetEvent(false), () => { }).Result);
                Assert.Equal(SocketHandlerResult.Succeeded, handler.SendMessage(message, null, CancellationToken.None, new ManualResetEvent(false), () => { }).Result);
                return handler.Response;
            }
        }

        /// <summary>
        /// The stand-in's only module: the node that compiles a setup for it.
        /// </summary>
        public sealed class SetupModule : DeviceModule
        {
            public override SetupNode Create() => new SetupDataSetsNode();
        }

        /// <summary>
        /// Compiles the setup's PC private data sets and, last sent, the data set naming the setup.
        /// </summary>
        public sealed class SetupDataSetsNode : DataSetProvidingSetupNode
        {
            private static readonly Guid s_nodeType = new Guid("{3E5B7A12-9C64-4D2F-8B1E-0A7C5D3F2E41}");

            protected override string GetLocalizedName() => "Stand-in";

            protected override Guid NodeType => s_nodeType;

            // Holds no settings of its own: only its version is saved.
            protected override void Deserialize(BinaryReader reader)
            {
                reader.ReadInt32();
                base.Deserialize(reader);
            }

            protected override void Serialize(BinaryWriter writer)
            {
                writer.Write(1);
                base.Serialize(writer);
            }

            protected override bool PopulateDataSets(IDataSetStore rootStore)
            {
                WritePCPrivate(rootStore.Stores[DataSetStoreOperations.PCPrivateStoreName], Setup.UniqueIdentifier, null);
                rootStore.DataSets.Add(new DeviceSettings().SetupGuidDataSet, new MemoryStream(Setup.UniqueIdentifier.ToByteArray()));
                return true;
            }
        }

        /// <summary>
        /// The cloning of the stand-in's settings: its persisted settings are its protected learnt data sets of the
        /// names the metadata knows, read from the device and written back over the data set messages. A settings
        /// stream holds their number, then each one's name, length and content.
        /// </summary>
        public sealed class Cloning : CloningAction
        {
            /// <summary>The names of the stand-in's persisted (protected learnt) data sets.</summary>
            public static readonly string[] PersistedDataSets = { "Calibration" };

            private Cloning(IDevice device)
                : base(device)
            {
                device.IsConnectedChanged += Device_IsConnectedChanged;
            }

            public override bool CanBeUsedWithDevice => Device.IsConnected;

            public override bool CanSend => Device.IsConnected;

            public override void SaveSettings(Stream destination, Action<CloningState> onStateChanged, bool isInteractive)
            {
                Run(onStateChanged, handler =>
                {
                    var writer = new BinaryWriter(destination);
                    writer.Write(PersistedDataSets.Length);
                    foreach (string name in PersistedDataSets)
                    {
                        var retrieved = (RetrievedDataSetMessage)Exchange(handler, new RetrieveProtectedLearntDataSetMessage { DataSetName = name });
                        writer.Write(name);
                        writer.Write(retrieved.GetData().Length);
                        writer.Write(retrieved.GetData());
                    }

                    writer.Flush();
                });
            }

            public override void LoadSettings(Stream source, Action<CloningState> onStateChanged)
            {
                Run(onStateChanged, handler =>
                {
                    var reader = new BinaryReader(source);
                    for (int count = reader.ReadInt32(); count > 0; count--)
                    {
                        var store = new StoreProtectedLearntDataSetMessage { DataSetName = reader.ReadString() };
                        store.SetData(reader.ReadBytes(reader.ReadInt32()));
                        Exchange(handler, store);
                    }
                });
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    Device.IsConnectedChanged -= Device_IsConnectedChanged;
                }

                base.Dispose(disposing);
            }

            /// <summary>
            /// Runs the operation on a worker thread, connected to the device's data set port, and reports its states.
            /// </summary>
            private void Run(Action<CloningState> onStateChanged, Action<AsyncDataSetSocketHandler> operation)
            {
                IPAddress address = Device.NetworkAddress;
                Task.Run(() =>
                {
                    onStateChanged(CloningState.Processing);
                    try
                    {
                        using (var handler = new AsyncDataSetSocketHandler(new IPEndPoint(address, new DeviceSettings().OSPort), TimeSpan.FromSeconds(10), new DeviceSettings().IsLittleEndian))
                        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        {
                            if (handler.Connect(timeout.Token, new ManualResetEvent(false), () => { }).Result != SocketHandlerResult.Succeeded)
                            {
                                throw new IOException("The device could not be reached.");
                            }

                            operation(handler);
                        }

                        onStateChanged(CloningState.Succeeded);
                    }
                    catch (Exception ex) when (ex is IOException || ex is AggregateException)
                    {
                        onStateChanged(CloningState.Failed);
                    }
                });
            }

            /// <summary>
            /// Sends a request and returns the device's answer; an answer with an error (or none) fails the operation.
            /// </summary>
            private static DataSetResponseMessage Exchange(AsyncDataSetSocketHandler handler, DataSetMessage request)
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    if (handler.SendMessage(request, null, timeout.Token, new ManualResetEvent(false), () => { }).Result != SocketHandlerResult.Succeeded)
                    {
                        throw new IOException(request.Description + " failed.");
                    }
                }

                return handler.Response;
            }

            private void Device_IsConnectedChanged(object sender, EventArgs e)
            {
                OnCanSendChanged();
            }
        }

        /// <summary>
        /// The metadata's context for a connected stand-in: it needs nothing of the PC private data
        /// set, and offloads no blobs besides the logged data.
        /// </summary>
        private sealed class DeviceContext : MetadataDeviceContext
        {
            public override bool ConfigurePCPrivateStore(Stream pcPrivateStream) => true;
        }
    }
}
