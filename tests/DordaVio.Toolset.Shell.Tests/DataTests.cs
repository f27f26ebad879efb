using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DordaVio.DataAccess;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Ethernet.Tests;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Shell.Offload;
using DordaVio.Toolset.Shell.Offload;
using DordaVio.Toolset.Shell.Watch;
using DordaVio.Toolset.Shell.Watch.View;
using DordaVio.Toolset.Shell.Watch.ViewModel;
using DordaVio.Toolset.Shell.Watch.Interfaces;
using DordaVio.Toolset.Telemetry;
using DordaVio.Toolset.Telemetry.Service;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;
using Stubs.Device;
using Xunit;
using DordaVio.DataAccess.Tests;

namespace DordaVio.Toolset.Shell.Tests
{
    // The shell has an Assert class of its own.
    using Assert = Xunit.Assert;

    /// <summary>
    /// The Data, Live Data, Actions and Channels tabs through their view models, against the device stand-in.
    /// </summary>
    public class DataTests
    {
        private static readonly IPAddress s_address = IPAddress.Parse("127.0.0.81");
        private static readonly IPAddress s_offloadAddress = IPAddress.Parse("127.0.0.83");
        private static readonly IPAddress s_radioAddress = IPAddress.Parse("127.0.0.82");
        private const ushort s_telemetryKey = 0x5181;
        private const int s_timeoutSeconds = 40;

        [Fact]
        public void TheLiveDataPageReceivesChangingValuesOfTwoChannels()
        {
            using (DeviceStandIn.Start(s_address))
            using (var shell = StandInMetadata.WithoutMonoWatcher(() => new Shell(standInMetadata: true)))
            using (new UserStore(shell.Folder))
            using (SetupPackage setup = StandInMetadata.CreateSetup(Path.Combine(shell.Folder, "Setup" + MetadataPackage.FileExtensionWithPeriod), "Rpm=1000", "Half=[Rpm] / 2"))
            {
                UseShellResources();
                // The device runs a setup with two math channels, sent to it.
                StandInMetadata.Compile(setup);
                EthernetDevice device = AddAndWait(shell, d => true);
                StandInMetadata.Send(device, setup, s_timeoutSeconds);
                Assert.True(Shell.PumpUntil(() => device.WatchService != null, s_timeoutSeconds));
                shell.CommsManager.ActiveDevice = device;
                using (WatchSectionViewModel watch = CreateWatchSection(shell, (TelemetryService)Field(shell, "m_telemetryService")))
                {
                    watch.Initialize();
                    var channelList = (ChannelListViewModel)watch.SelectedPage.WatchControls.Single();
                    // The setup, made in the Toolset, put its channels (and another setup one more) in the channel database.
                    foreach (string name in new[] { "Rpm", "Half", "Other" })
                    {
                        ((ChannelDatabase)Field(shell, "m_channelDatabase")).EnsureContains(new ChannelIdentifier(name, string.Empty));
                    }

                    // The list's settings offer the device's channels; the user adds both.
                    channelList.ShowSettingsCommand.Execute(null);
                    var settingsView = (ChannelListSettingsView)watch.SelectedPage.SettingsControl;
                    var available = (AvailableWatchChannels)settingsView.availableChannelsPanel.DataContext;
                    Func<string[]> offered = () => CollectionViewSource.GetDefaultView(available.Names).Cast<string>().ToArray();
                    Assert.True(Shell.PumpUntil(() => offered().SequenceEqual(new[] { "Half", "Rpm" }), s_timeoutSeconds));
                    var settings = (ChannelListSettingsViewModel)settingsView.DataContext;
                    settings.SetSelectedAvailableChannels(offered());
                    settings.AddChannelsCommand.Execute(null);
                    Assert.Empty(offered());
                    watch.SelectedPage.SettingsPanelIsVisible = false;

                    IWatchChannelCollection list = channelList.WatchChannels;
                    var values = list.ToDictionary(channel => channel.ChannelName, channel => new HashSet<double>());
                    foreach (WatchChannel channel in list)
                    {
                        channel.ChannelValueChanged += (sender, e) => values[channel.ChannelName].Add(channel.ChannelValue);
                    }

                    Assert.True(Shell.PumpUntil(() => values.Values.All(v => v.Count > 1), s_timeoutSeconds));
                    watch.Save();
                }

                // The next start shows the page saved (in the settings store's Watch.xml) with its channels.
                using (WatchSectionViewModel watch = CreateWatchSection(shell, (TelemetryService)Field(shell, "m_telemetryService")))
                {
                    watch.Initialize();
                    IWatchChannelCollection list = ((ChannelListViewModel)watch.SelectedPage.WatchControls.Single()).WatchChannels;
                    Assert.Equal(new[] { "Half", "Rpm" }, list.Select(c => c.ChannelName));
                }
            }
        }

        [Fact]
        public void ARadioSourceFedWithFramesShowsWhatItDecoded()
        {
            using (var shell = new Shell())
            using (new UserStore(shell.Folder))
            {
                UseShellResources();
                var options = new TelemetryOptions(Path.Combine(shell.Folder, "Radio.bin"), false) { DataAnalysisClientsPort = 0 };
                var cache = new PCPrivateDataSetCache(Path.Combine(shell.Folder, "RadioPCPrivate"));
                var channelDatabase = (ChannelDatabase)Field(shell, "m_channelDatabase");
                using (var telemetry = new TelemetryService(cache, channelDatabase, options, new OffloadOptions(Path.Combine(shell.Folder, "Radio.offload"), null, false),
                    (IDeviceCategoryCache)Field(shell, "m_deviceCategoryCache")))
                using (WatchSectionViewModel watch = CreateWatchSection(shell, telemetry))
                {
                    var radio = (UdpEthernetRadio)options.Sources.Create(SourceType.UdpEthernetRadio);
                    radio.Location = s_radioAddress.ToString();
                    radio.Port = FreeUdpPort();
                    options.Sources.Add(radio);
                    var source = watch.TelemetrySources.OfType<IRadioViewModel>().Single();
                    InstallTelemetrySetup(cache, (RadioDecodeEngine)source.DecodeEngine);
                    Assert.True(Shell.PumpUntil(() => ((UdpEthernetDecodeEngine)source.DecodeEngine).LocalEndPoint != null, s_timeoutSeconds));

                    using (var client = new UdpClient(new IPEndPoint(s_radioAddress, 0)))
                    {
                        byte[] frames = Frame(ChannelPacket(1700000000, 3000)).Concat(Frame(ChannelPacket(1700000001, 9999), 0x5a5a)).Concat(Frame(ChannelPacket(1700000002, 4500))).ToArray();
                        client.Send(frames, frames.Length, new IPEndPoint(s_radioAddress, radio.Port));
                    }

                    // The packets counted (one with a bad checksum) and the setup and device the telemetry key stands for.
                    Assert.True(Shell.PumpUntil(() => source.NumberOfTelemetryPackets == 3 && source.NumberOfBadTelemetryPackets == 1 && source.SetupName == "Race"
                        && source.DeviceName.StartsWith("Car", StringComparison.Ordinal), s_timeoutSeconds));
                }
            }
        }

        [Fact]
        public void TheDataPageOffloadsTheDevicesOutingIntoTheOffloadFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ShellOffload" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(folder);
                // On an STA thread, as the shell's: the data access objects (016) need one.
                Sta.Run(() => OffloadAndReadBack(folder), 4 * s_timeoutSeconds);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static void OffloadAndReadBack(string folder)
        {
            string setupFile = Path.Combine(folder, "Setup" + MetadataPackage.FileExtensionWithPeriod);
            string offloadFolder = Path.Combine(folder, "Offloaded");
            using (var shell = StandInMetadata.WithoutMonoWatcher(() => new Shell(standInMetadata: true)))
            using (new UserStore(shell.Folder))
            {
                UseShellResources();
                UseShellOutingProperties();
                var metadataCache = (MetadataCache)Field(shell, "m_metadataCache");
                using (SetupPackage setup = StandInMetadata.CreateSetup(setupFile, "Rpm=1000", "Half=[Rpm] / 2"))
                {
                    // The device logs the setup's channels by the identifiers its compile gave them.
                    StandInMetadata.LogOuting(Path.Combine(folder, "Device"), StandInMetadata.Compile(setup));
                    using (DeviceStandIn.Start(s_offloadAddress, new DeviceSettings { OutingFolder = Path.Combine(folder, "Device") }, null))
                    {
                        var offloadOptions = (OffloadOptions)Field(shell, "m_offloadOptions");
                        offloadOptions.RootOffloadPath = offloadFolder;
                        var settings = new RluOffloadSettings(offloadOptions, new PCPrivateDataSetCache(Path.Combine(shell.Folder, "PCPrivate")), (ChannelDatabase)Field(shell, "m_channelDatabase"),
                            metadataCache, shell.DeviceNameCache, (IDeviceCategoryCache)Field(shell, "m_deviceCategoryCache"));
                        using (var section = new OffloadSectionViewModel(shell.CommsManager, shell.EthernetService, offloadOptions, settings) { IsSelected = true })
                        {
                            shell.EthernetService.AddDevice(s_offloadAddress);
                            Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle), s_timeoutSeconds));
                            StandInMetadata.Send(shell.EthernetService.Devices.Single<EthernetDevice>(), setup, s_timeoutSeconds);
                            Assert.True(Shell.PumpUntil(() => section.OffloadableItems.Count == 1, s_timeoutSeconds), "The device is listed.");
                            OffloadViewModelBase device = section.OffloadableItems.Single();
                            device.IsExpanded = true;
                            Assert.True(Shell.PumpUntil(() => device.Outings.Any(), s_timeoutSeconds), "Its outing is listed.");

                            section.OffloadAllCommand.Execute(null);

                            Assert.True(Shell.PumpUntil(() => device.Outings.Single().Outing.Status.State == OutingOffloadState.Offloaded, s_timeoutSeconds), device.LastError);
                        }
                    }
                }
            }

            // The data file, where the offload options put it, reads back through the data access part.
            using (var data = new PdsFileReader())
            {
                data.Open(Directory.EnumerateFiles(offloadFolder, "*", SearchOption.AllDirectories).Single());
                Assert.Equal(1, data.Reader.GetOutingInformation().OutingNumber);
                Assert.Equal(new double[] { 1000, 2000, 3000, 4000 }, data.Reader.GetChannelData("Rpm", out _));
                Assert.Equal(new double[] { 2000, 4000, 6000, 8000 }, data.Reader.GetChannelData("Half", out _));
            }
        }

        private static EthernetDevice AddAndWait(Shell shell, Func<EthernetDevice, bool> ready)
        {
            shell.EthernetService.AddDevice(s_address);
            Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle && ready(d)), s_timeoutSeconds));
            return shell.EthernetService.Devices.Single<EthernetDevice>();
        }

        /// <summary>
        /// The application's resources (App.xaml) that the view models read.
        /// </summary>
        private static void UseShellResources()
        {
            ResourceDictionary resources = (Application.Current ?? new Application()).Resources;
            resources["DefaultFontFamily"] = new FontFamily("Segoe UI");
            resources["DefaultFontSize"] = 12.0;
            resources["ForegroundBrush"] = new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// The outing properties of the application's resources (App.xaml) that the offload path's tokens name.
        /// </summary>
        private static void UseShellOutingProperties()
        {
            if (OutingProperties.Instance == null)
            {
                var properties = new OutingProperties();
                properties.Properties.Add(new OutingProperty { Token = "Id", Property = "Id", Name = "Device Id" });
                properties.Properties.Add(new OutingProperty { Token = "Location", Property = "Location", Name = "Location" });
            }
        }

        /// <summary>
        /// A service the shell fixture keeps to itself.
        /// </summary>
        private static object Field(Shell shell, string name)
        {
            return typeof(Shell).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(shell);
        }

        /// <summary>
        /// The live data page, as the shell makes it.
        /// </summary>
        private static WatchSectionViewModel CreateWatchSection(Shell shell, TelemetryService telemetry)
        {
            return new WatchSectionViewModel(shell.CommsManager, (ChannelDatabase)Field(shell, "m_channelDatabase"), telemetry, shell.EthernetService,
                new DiagnosticOptions(Path.Combine(shell.Folder, "Watch.bin")));
        }

        /// <summary>
        /// Puts in the telemetry cache the PC private of a setup "Race" of the device "Car" (1234) whose telemetry
        /// table 0 holds one channel, EngineSpeed (S16, 1 Hz), and its telemetry key in the decode cache.
        /// </summary>
        private static void InstallTelemetrySetup(PCPrivateDataSetCache cache, RadioDecodeEngine radio)
        {
            Guid setupIdentifier = Guid.NewGuid();
            using (IDataSetStore root = new MemoryBackedDataSetStore())
            {
                IDataSetStore pcPrivate = root.Stores[DataSetStoreOperations.PCPrivateStoreName];
                new SetupInformationDataSet(setupIdentifier, "Race", DateTime.Now, string.Empty, 0, "Car", true, "Car", new Version(1, 0), "Car", false).CreateDataSet(pcPrivate);
                var channels = new ChannelInformationDataSet(setupIdentifier, new MemoryStream());
                channels.AddChannel(new ChannelInformation("EngineSpeed", 1, DataType.S16, Quantity.None, "rpm", false, false, string.Empty, Enumerable.Empty<string>()));
                channels.CreateDataSet(pcPrivate);
                var telemetry = new TelemetryChannelsDataSet(setupIdentifier);
                telemetry.AddChannel(0, "EngineSpeed", 1, false);
                telemetry.SetStatisticsChannelNames(radio.CoverageName, radio.NumberOfTelemetryPacketsName, radio.NumberOfBadTelemetryPacketsName,
                    radio.TelemetryReceptionThroughputName, radio.AmountOfBadDataReceivedName, radio.ReceptionStatusName);
                telemetry.CreateDataSet(pcPrivate);
                new EventDecodeDataSet(setupIdentifier, 64).CreateDataSet(pcPrivate);

                string packed = Path.Combine(Path.GetTempPath(), "ShellTestsSetup" + Guid.NewGuid().ToString("N"));
                SendCache.SaveDataSetStoreToDirectory(root, packed);
                using (Stream stream = File.OpenRead(Path.Combine(packed, DataSetStoreOperations.PCPrivateDataSetName)))
                {
                    cache.CopyDataSetIn(setupIdentifier, stream);
                }

                Directory.Delete(packed, true);
            }

            TelemetryDecodeCache.Persist(new TelemetryDecodeInformation(s_telemetryKey, setupIdentifier, "Car", 1234, DateTime.Now));
        }

        /// <summary>
        /// A radio frame: the sync bytes FF EF, the payload length, the payload and its CRC-16 (CCITT, seed FFFF, high
        /// byte first), spoilt by the mask given.
        /// </summary>
        private static byte[] Frame(byte[] payload, ushort spoil = 0)
        {
            ushort crc = 0xffff;
            foreach (byte b in payload)
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            crc ^= spoil;
            return new byte[] { 0xff, 0xef, (byte)payload.Length }.Concat(payload).Concat(new[] { (byte)(crc >> 8), (byte)crc }).ToArray();
        }

        /// <summary>
        /// A channel packet of table 0: type and table, the telemetry key (big-endian), outing 7, then the second
        /// (UNIX time), the offset 0 and the sample of that second.
        /// </summary>
        private static byte[] ChannelPacket(int unixSecond, short engineSpeed)
        {
            var payload = new List<byte> { 0x00, (byte)(s_telemetryKey >> 8), unchecked((byte)s_telemetryKey), 7, 0 };
            payload.AddRange(BitConverter.GetBytes(unixSecond));
            payload.AddRange(new byte[] { 0, 0, 0 });
            payload.AddRange(BitConverter.GetBytes(engineSpeed));
            return payload.ToArray();
        }

        private static int FreeUdpPort()
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(s_radioAddress, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Points the user's application data (where the shell keeps its settings store, e.g. Watch.xml) at the
        /// test's folder while it lasts.
        /// </summary>
        internal sealed class UserStore : IDisposable
        {
            private const string s_variable = "XDG_DATA_HOME";
            private readonly string m_previous = Environment.GetEnvironmentVariable(s_variable);

            public UserStore(string folder)
            {
                Environment.SetEnvironmentVariable(s_variable, Path.Combine(folder, "User"));
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable(s_variable, m_previous);
            }
        }

        [Fact]
        public void TheLiveDataPageOpenedBeforeTheDeviceIsActiveReceivesValuesOnceItIs()
        {
            using (DeviceStandIn.Start(s_address))
            using (var shell = StandInMetadata.WithoutMonoWatcher(() => new Shell(standInMetadata: true)))
            using (new UserStore(shell.Folder))
            using (SetupPackage setup = StandInMetadata.CreateSetup(Path.Combine(shell.Folder, "Setup" + MetadataPackage.FileExtensionWithPeriod), "Rpm=1000"))
            {
                UseShellResources();
                StandInMetadata.Compile(setup);
                EthernetDevice device = AddAndWait(shell, d => true);
                StandInMetadata.Send(device, setup, s_timeoutSeconds);
                Assert.True(Shell.PumpUntil(() => device.WatchService != null, s_timeoutSeconds));
                using (WatchSectionViewModel watch = CreateWatchSection(shell, (TelemetryService)Field(shell, "m_telemetryService")))
                {
                    // The page is open, and shows a channel, while no device is active yet.
                    Assert.Null(shell.CommsManager.ActiveDevice);
                    watch.Initialize();
                    IWatchChannelCollection list = ((ChannelListViewModel)watch.SelectedPage.WatchControls.Single()).WatchChannels;
                    var rpm = new WatchChannel { ChannelName = "Rpm" };
                    list.Add(rpm);
                    var values = new HashSet<double>();
                    rpm.ChannelValueChanged += (sender, e) => values.Add(rpm.ChannelValue);

                    shell.CommsManager.ActiveDevice = device;
                    Assert.True(Shell.PumpUntil(() => values.Count > 0, s_timeoutSeconds));
                }
            }
        }

        [Fact]
        public void AMapAddedToTheLiveDataPageShowsTheLapDistanceOfTheDevice()
        {
            using (DeviceStandIn.Start(s_address))
            using (var shell = StandInMetadata.WithoutMonoWatcher(() => new Shell(standInMetadata: true)))
            using (new UserStore(shell.Folder))
            using (SetupPackage setup = StandInMetadata.CreateSetup(Path.Combine(shell.Folder, "Setup" + MetadataPackage.FileExtensionWithPeriod), "Lap Distance=1000"))
            {
                // The setup's channel has the name a device's lap distance has by default.
                UseShellResources();
                StandInMetadata.Compile(setup);
                EthernetDevice device = AddAndWait(shell, d => true);
                StandInMetadata.Send(device, setup, s_timeoutSeconds);
                Assert.True(Shell.PumpUntil(() => device.WatchService != null, s_timeoutSeconds));
                shell.CommsManager.ActiveDevice = device;
                using (WatchSectionViewModel watch = CreateWatchSection(shell, (TelemetryService)Field(shell, "m_telemetryService")))
                {
                    watch.Initialize();
                    // The user adds a map to the page, which shows it.
                    using (var map = new MapControlViewModel(watch.SelectedPage.WatchSectionContext, watch.SelectedPage))
                    {
                        map.IsVisible = true;
                        Assert.True(Shell.PumpUntil(() => map.LapDistance != 0, s_timeoutSeconds));
                    }
                }
            }
        }
    }
}
