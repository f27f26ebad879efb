using System;
using System.IO;
using System.Linq;
using System.Net;
using DordaVio.DataAccess;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.Setups;
using Stubs.Device;
using Xunit;
using DordaVio.DataAccess.Tests;

namespace DordaVio.Toolset.Ethernet.Tests
{
    /// <summary>
    /// Offloading an outing of the device stand-in, whose setup (with the stand-in's metadata) the
    /// device holds, into a data file.
    /// </summary>
    public class OffloadTests
    {
        private const int s_timeoutSeconds = 20;

        [Fact]
        public void OutingIsOffloadedIntoADataFileThatDataAccessReadsBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "StandInOuting" + Guid.NewGuid().ToString("N"));
            try
            {
                StandInMetadata.LogOuting(Path.Combine(folder, "Device"));
                // On an STA thread, as the shell's: the data access objects (16) need one.
                Sta.Run(() => OffloadAndReadBack(folder), 4 * s_timeoutSeconds);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static void OffloadAndReadBack(string folder)
        {
            IPAddress address = IPAddress.Parse("127.0.0.29");
            string dataFile = Path.Combine(folder, "Outing.pds");
            string setupFile = Path.Combine(folder, "Setup" + MetadataPackage.FileExtensionWithPeriod);
            using (var shell = new Shell(standInMetadata: true))
            {
                // The device holds a setup made with the setups part for it, and its PC private data set.
                Guid setupIdentifier;
                using (var setup = new SetupPackage(setupFile, SetupPackage.GetDeviceFromConfiguration()))
                {
                    setup.SaveToCurrentPackage();
                    setupIdentifier = setup.Setup.UniqueIdentifier;
                }
                using (DeviceStandIn.Start(address, new DeviceSettings { SetupIdentifier = setupIdentifier, OutingFolder = Path.Combine(folder, "Device") }, null))
                {
                    var pcPrivate = new MemoryBackedDataSetStore();
                    StandInMetadata.WritePCPrivate(pcPrivate, setupIdentifier, File.ReadAllBytes(setupFile));
                    StandInMetadata.StorePCPrivate(address, pcPrivate);
                    shell.Service.AddDevice(address);
                    Assert.True(Shell.PumpUntil(() => shell.Service.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle && d.OffloadService != null && d.MetadataDeviceContext != null), s_timeoutSeconds));
                    EthernetDevice device = shell.Service.Devices.Single<EthernetDevice>();

                    device.OffloadService.Refresh(true);
                    Assert.True(Shell.PumpUntil(() => device.OffloadService.Outings.Any(), s_timeoutSeconds));
                    IOuting outing = device.OffloadService.Outings.Single();
                    bool completed = false;
                    outing.OffloadCompleted += (sender, e) => completed = true;
                    outing.BeginOffload(dataFile);

                    Assert.True(Shell.PumpUntil(() => completed, s_timeoutSeconds));
                    Assert.Equal(OutingOffloadState.Offloaded, outing.Status.State);
                }
            }

            using (var data = new PdsFileReader())
            {
                data.Open(dataFile);
                Assert.Equal(1, data.Reader.GetOutingInformation().OutingNumber);
                long[] times;
                Assert.Equal(new double[] { 1000, 2000, 3000, 4000 }, data.Reader.GetChannelData(StandInMetadata.LoggedChannel, out times));
                Assert.Equal(StandInMetadata.OutingStart.ToPdsTicks() + 3 * 1000000, times.Last());
            }
        }
    }
}
