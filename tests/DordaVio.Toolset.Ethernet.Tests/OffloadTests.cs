using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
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
        private static readonly DateTime s_start = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        [Fact]
        public void OutingIsOffloadedIntoADataFileThatDataAccessReadsBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "StandInOuting" + Guid.NewGuid().ToString("N"));
            try
            {
                LogOuting(Path.Combine(folder, "Device"));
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
                using (var setup = new SetupPackage(setupFile, StandInMetadata.CreateDevice()))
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
                Assert.Equal(s_start.ToPdsTicks() + 3 * 1000000, times.Last());
            }
        }

        /// <summary>
        /// Writes the files a stand-in logger holds for outing 1: one log file with four samples of
        /// the setup's channel (id 1, U16) 0.1 s apart, in the device's byte order, and the outing's
        /// rate, event and fast lap files.
        /// </summary>
        private static void LogOuting(string deviceFolder)
        {
            string logFolder = Directory.CreateDirectory(Path.Combine(deviceFolder, "var", "log")).FullName;
            var block = new MemoryStream();
            var writer = new ByteStreamWriter(block, new DeviceSettings().IsLittleEndian, true);
            writer.Write(1);
            writer.Write(s_start.ToPdsTicks());
            writer.Write(1000000L);
            writer.Write(4u);
            foreach (ushort value in new ushort[] { 1000, 2000, 3000, 4000 })
            {
                writer.Write(value);
            }
            File.WriteAllBytes(Path.Combine(logFolder, "01_001_00001.log"), block.ToArray());
            File.WriteAllText(Path.Combine(logFolder, "01_001.rate"), "Logger 01 Outing 001 Rate 10 Hz\r\n", Encoding.ASCII);
            File.WriteAllBytes(Path.Combine(logFolder, "001.event"), new byte[0]);
            File.WriteAllBytes(Path.Combine(logFolder, "001.fast"), new byte[0]);
        }
    }
}
