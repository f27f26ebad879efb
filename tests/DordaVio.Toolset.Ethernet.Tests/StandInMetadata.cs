using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Nodes;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;
using Stubs.Device;
using Xunit;

namespace DordaVio.Toolset.Ethernet.Tests
{
    /// <summary>
    /// The metadata of the device stand-in (stubs/StandInMetadata, metafile "StandIn", version 1) as the tests use it:
    /// its package (StandIn.toolset, made by stubs/StandInMetadata.Package and copied beside the tests) installed into
    /// the Toolset's metadata cache as the metadata installer (014) installs it, a setup made, compiled and sent for it
    /// as the setup editor does, and what the tests do with a stand-in themselves: log an outing on it, and store data
    /// sets on it. The shell's tests compile this file too.
    /// </summary>
    public static class StandInMetadata
    {
        public static readonly MetadataKey Key = new MetadataKey(new DeviceSettings().MetafileName, new Version(new DeviceSettings().MetafileVersion, 0, 0, 0));

        /// <summary>
        /// The cache folder of every shell with the stand-in's metadata in this test run: the metadata
        /// context is one per process and keeps the package folder of the cache that made it.
        /// </summary>
        public static readonly string CacheFolder = Path.Combine(Path.GetTempPath(), "StandInMetadata-" + Process.GetCurrentProcess().Id);

        /// <summary>The stand-in's metadata package.</summary>
        public static readonly string PackageFile = Path.Combine(Path.GetDirectoryName(typeof(StandInMetadata).Assembly.Location), "StandIn" + MetadataPackage.FileExtensionWithPeriod);

        /// <summary>The stand-in's persisted (protected learnt) data set, which its metadata's cloning copies.</summary>
        public const string PersistedDataSet = "Calibration";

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
        /// Opens a metadata cache (or what holds one) with Mono's managed file watcher off. Mono checks a file's sharing
        /// only after open() has made it, so the cache's watcher, opening each new info file, can come in between and
        /// fail the CreateNew of an install (a Mono-only race; .NET ignores this variable). The watcher is not under test.
        /// </summary>
        public static T WithoutMonoWatcher<T>(Func<T> open)
        {
            string watcher = Environment.GetEnvironmentVariable("MONO_MANAGED_WATCHER");
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
            try
            {
                return open();
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", watcher);
            }
        }

        /// <summary>
        /// Installs the package into the cache (at <see cref="CacheFolder"/>), as the metadata installer does, and makes
        /// the metadata context (the setups' element types, the stand-in's device description and device context). The
        /// first install makes the process's one context, with the channel database and the diagnostic options given.
        /// </summary>
        public static void Install(MetadataCache cache, IChannelDatabase channelDatabase = null, IDiagnosticOptions diagnosticOptions = null)
        {
            lock (s_lock)
            {
                if (!cache.ContainsSpecificMetadata(Key))
                {
                    using (MetadataPackage package = MetadataPackage.OpenRead(PackageFile))
                    {
                        cache.Update(package);
                    }
                }

                if (MetadataContext.Current == null)
                {
                    MakeContext(cache, channelDatabase, diagnosticOptions);
                }

                cache.DoCallback(Key, () => { });
            }
        }

        /// <summary>
        /// Makes the context as the cache makes it in the program, whose entry assembly lies in the program folder, where
        /// the context looks for the Toolset's assemblies before the package's: under the test host the entry assembly
        /// is the host's own, so the tests' assembly stands for it.
        /// </summary>
        private static void MakeContext(MetadataCache cache, IChannelDatabase channelDatabase, IDiagnosticOptions diagnosticOptions)
        {
            Type parametersType = typeof(MetadataContext).Assembly.GetType("DordaVio.Toolset.Metadata.MetadataContextParameters", true);
            object parameters = Activator.CreateInstance(parametersType, true);
            var values = new Dictionary<string, object>
            {
                ["Key"] = Key,
                ["PackageFolderRoot"] = Path.GetDirectoryName(cache.GetMetadataFilesDirectory(Key)),
                ["ChannelDatabase"] = channelDatabase,
                ["DiagnosticOptions"] = diagnosticOptions,
                ["EntryAssembly"] = typeof(StandInMetadata).Assembly,
            };
            foreach (KeyValuePair<string, object> value in values)
            {
                parametersType.GetProperty(value.Key).SetValue(parameters, value.Value);
            }

            Activator.CreateInstance(typeof(MetadataContext), BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { parameters }, null);
        }

        /// <summary>
        /// Makes a setup of the stand-in in the file given, with math channels ("name=equation"), saved as the setup
        /// editor saves it.
        /// </summary>
        public static SetupPackage CreateSetup(string file, params string[] mathChannels)
        {
            var setup = new SetupPackage(file, SetupPackage.GetDeviceFromConfiguration());
            var math = setup.Setup.SetupNodes.OfType<MathNode>().Single();
            foreach (string[] channel in mathChannels.Select(channel => channel.Split('=')))
            {
                math.Channels.Add(channel[0], MathNode.MathChannelType).Function.Equation = channel[1];
            }
            setup.SaveToCurrentPackage();
            return setup;
        }

        /// <summary>
        /// Compiles a setup as the setup editor's send does (into the send cache, where the send takes it from), and
        /// returns the channels of the PC private data set that the compile made.
        /// </summary>
        public static ChannelInformationDataSet Compile(SetupPackage setup)
        {
            Assert.True(SetupCompiler.CompileSetup(setup));
            Assert.True(SendCache.TryRetrieve(setup.Setup.UniqueIdentifier, out IDataSetStore store));
            using (store)
            using (IDataSetStore pcPrivate = DataSetStoreOperations.GetPCPrivateDataSetStore(store.DataSets[DataSetStoreOperations.PCPrivateDataSetName]))
            {
                return new ChannelInformationDataSet(pcPrivate);
            }
        }

        /// <summary>
        /// Sends a compiled setup to a device as the setup editor's send does, and waits until the device runs it.
        /// </summary>
        public static void Send(EthernetDevice device, SetupPackage setup, int timeoutSeconds)
        {
            var progress = new SendProgress(setup.Setup.UniqueIdentifier, MetadataContext.Current.Key.AssemblyVersion, new[] { string.Empty });
            device.BeginSend(progress);
            Assert.True(Shell.PumpUntil(() => progress.Result != null, timeoutSeconds));
            Assert.True(progress.Result, progress.Summary);
            Assert.True(Shell.PumpUntil(() => device.SetupIdentifier == setup.Setup.UniqueIdentifier && device.State == DeviceStateType.Idle, timeoutSeconds));
        }

        /// <summary>
        /// Writes the files a stand-in logger holds for outing 1: one log file with four samples of each channel given
        /// (by its identifier, as F32; the n-th sample of the k-th channel n * 1000 * k) 0.1 s apart from
        /// <see cref="OutingStart"/>, in the device's byte order, and the outing's rate, event and fast lap files.
        /// </summary>
        public static void LogOuting(string deviceFolder, ChannelInformationDataSet channels)
        {
            string logFolder = Directory.CreateDirectory(Path.Combine(deviceFolder, "var", "log")).FullName;
            var block = new MemoryStream();
            var writer = new ByteStreamWriter(block, new DeviceSettings().IsLittleEndian, true);
            int k = 0;
            foreach (ChannelInformation channel in channels.Channels.Values.OrderBy(channel => channel.Id))
            {
                Assert.Equal(DataType.F32, channel.DataType);
                ++k;
                writer.Write(channel.Id);
                writer.Write(OutingStart.ToPdsTicks());
                writer.Write(1000000L);
                writer.Write(4u);
                foreach (int n in Enumerable.Range(1, 4))
                {
                    writer.Write((float)(n * 1000 * k));
                }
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
    }
}
