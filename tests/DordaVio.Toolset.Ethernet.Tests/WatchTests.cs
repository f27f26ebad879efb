using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using Stubs.Device;
using Xunit;

namespace DordaVio.Toolset.Ethernet.Tests
{
    /// <summary>
    /// Watching a device whose setup the device holds (its PC private data set, which the service
    /// offloads while initializing): one sent to it, or one whose data set is stored on it.
    /// </summary>
    public class WatchTests
    {
        private static readonly Guid s_setupIdentifier = new Guid("0F4C2C55-9E3B-4B8B-A1A2-6D4C8E1B7A10");
        private const int s_timeoutSeconds = 20;

        [Fact]
        public void TheSentSetupsChannelsAreOfferedAndTwoWatchedReceiveChangingValues()
        {
            IPAddress address = IPAddress.Parse("127.0.0.26");
            string file = Path.Combine(Path.GetTempPath(), "StandInSetup" + Guid.NewGuid().ToString("N") + MetadataPackage.FileExtensionWithPeriod);
            try
            {
                using (DeviceStandIn.Start(address))
                using (var shell = new Shell(standInMetadata: true))
                using (SetupPackage setup = StandInMetadata.CreateSetup(file, "Rpm=1000", "Half=[Rpm] / 2"))
                {
                    StandInMetadata.Compile(setup);
                    shell.Service.AddDevice(address);
                    Assert.True(Shell.PumpUntil(() => shell.Service.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle), s_timeoutSeconds));
                    EthernetDevice device = shell.Service.Devices.Single<EthernetDevice>();
                    StandInMetadata.Send(device, setup, s_timeoutSeconds);
                    Assert.True(Shell.PumpUntil(() => device.WatchService != null, s_timeoutSeconds));
                    Assert.Equal(new[] { "Half", "Rpm" }, device.WatchService.AvailableChannels.Keys.OrderBy(name => name, StringComparer.Ordinal));

                    var rpm = new Client("Rpm");
                    var half = new Client("Half");
                    using (device.WatchService.GetChangeScope())
                    {
                        device.WatchService.Subscribe(new[] { rpm, half });
                    }

                    Assert.True(Shell.PumpUntil(() => rpm.Values.Distinct().Count() > 1 && half.Values.Distinct().Count() > 1, s_timeoutSeconds));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ChannelOfAProtectedSetupIsRefusedWithoutALicence()
        {
            IPAddress address = IPAddress.Parse("127.0.0.27");
            using (DeviceStandIn.Start(address, new DeviceSettings { SetupIdentifier = s_setupIdentifier }, null))
            using (var shell = new Shell())
            {
                StorePCPrivate(address, new byte[] { 0x51, 0x2A, 0x07, 0x93 }, "Engine speed", "Oil pressure");
                EthernetDevice device = AddAndWaitForWatch(shell, address);

                // Oil pressure is protected: the setup's protection code needs a licence, and no dongle holds one.
                Assert.Contains("Engine speed", device.WatchService.AvailableChannels.Keys);
                Assert.DoesNotContain("Oil pressure", device.WatchService.AvailableChannels.Keys);
            }
        }

        private static EthernetDevice AddAndWaitForWatch(Shell shell, IPAddress address)
        {
            shell.Service.AddDevice(address);
            Assert.True(Shell.PumpUntil(() => shell.Service.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle && d.WatchService != null), s_timeoutSeconds));
            return shell.Service.Devices.Single<EthernetDevice>();
        }

        /// <summary>
        /// Stores on the device the PC private data set of a setup that logs the channels given (the
        /// second of them protected when there is a protection code).
        /// </summary>
        private static void StorePCPrivate(IPAddress address, byte[] protectionCode, string firstChannel, string secondChannel)
        {
            var store = new MemoryBackedDataSetStore();
            var channels = new ChannelInformationDataSet(s_setupIdentifier, protectionCode == null ? null : new MemoryStream(protectionCode));
            channels.AddChannel(new ChannelInformation(firstChannel, 1, DordaVio.Toolset.DataType.U16, Quantity.None, string.Empty, false, false, string.Empty, Enumerable.Empty<string>()) { IsAvailableForWatch = true });
            channels.AddChannel(new ChannelInformation(secondChannel, 2, DordaVio.Toolset.DataType.U16, Quantity.None, string.Empty, false, protectionCode != null, string.Empty, Enumerable.Empty<string>()) { IsAvailableForWatch = true });
            channels.CreateDataSet(store);
            StandInMetadata.StorePCPrivate(address, store);
        }

        /// <summary>
        /// A watch client that keeps the values it is given.
        /// </summary>
        private sealed class Client : IWatchClient
        {
            public Client(string channelName)
            {
                ChannelName = channelName;
            }

            public string ChannelName { get; }

            public List<double> Values { get; } = new List<double>();

            public void UpdateValue(double value) => Values.Add(value);
        }
    }
}
