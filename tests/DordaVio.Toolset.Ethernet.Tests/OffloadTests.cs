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
    /// Offloading an outing of the device stand-in into a data file: recorded with a setup made with the setups part
    /// and sent to the device (the compile of the stand-in's metadata writes its PC private data set), or with a setup
    /// never sent.
    /// </summary>
    public class OffloadTests
    {
        private const int s_timeoutSeconds = 20;

        [Fact]
        public void AnOutingOfTheSentSetupsChannelsIsOffloadedIntoADataFileThatDataAccessReadsBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "StandInOuting" + Guid.NewGuid().ToString("N"));
            try
            {
                // On an STA thread, as the shell's: the data access objects (16) need one.
                Sta.Run(() => OffloadAndReadBack(folder), 4 * s_timeoutSeconds);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnOutingRecordedWithASetupNeverSentEndsInAnError()
        {
            string folder = Path.Combine(Path.GetTempPath(), "StandInOuting" + Guid.NewGuid().ToString("N"));
            string dataFile = Path.Combine(folder, "Outing.pds");
            Directory.CreateDirectory(folder);
            try
            {
                Sta.Run(() =>
                {
                    // The stand-in's own outing, recorded with a setup that was never sent from the Toolset; the device
                    // runs the one sent since. The stand-in binds its ports before the service opens its own.
                    using (DeviceStandIn.Start(IPAddress.Parse("127.0.0.20"), new DeviceSettings { SetupIdentifier = Guid.NewGuid() }, null))
                    using (var shell = new Shell(standInMetadata: true))
                    using (SetupPackage setup = StandInMetadata.CreateSetup(Path.Combine(folder, "Setup" + MetadataPackage.FileExtensionWithPeriod), "Rpm=1000"))
                    {
                        StandInMetadata.Compile(setup);
                        IOuting outing = Offload(shell, IPAddress.Parse("127.0.0.20"), setup, dataFile);
                        // The Toolset holds no PC private data set for the outing's setup, nor does the device.
                        Assert.Equal(OutingOffloadState.Error, outing.Status.State);
                        Assert.Equal(OutingError.DeviceFileReadError, outing.Status.Error);
                        Assert.False(File.Exists(dataFile));
                    }
                }, 4 * s_timeoutSeconds);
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
            Directory.CreateDirectory(folder);
            using (var shell = new Shell(standInMetadata: true))
            using (SetupPackage setup = StandInMetadata.CreateSetup(Path.Combine(folder, "Setup" + MetadataPackage.FileExtensionWithPeriod), "Rpm=1000", "Half=[Rpm] / 2"))
            {
                // The device logs the setup's channels by the identifiers its compile gave them (so, unlike the other
                // tests, the stand-in, which reads its outing as it starts, starts after the service).
                StandInMetadata.LogOuting(Path.Combine(folder, "Device"), StandInMetadata.Compile(setup));
                using (DeviceStandIn.Start(address, new DeviceSettings { OutingFolder = Path.Combine(folder, "Device") }, null))
                {
                    IOuting outing = Offload(shell, address, setup, dataFile);
                    Assert.Equal(OutingOffloadState.Offloaded, outing.Status.State);
                }
            }

            using (var data = new PdsFileReader())
            {
                data.Open(dataFile);
                Assert.Equal(1, data.Reader.GetOutingInformation().OutingNumber);
                long[] times;
                Assert.Equal(new double[] { 1000, 2000, 3000, 4000 }, data.Reader.GetChannelData("Rpm", out times));
                Assert.Equal(StandInMetadata.OutingStart.ToPdsTicks() + 3 * 1000000, times.Last());
                Assert.Equal(new double[] { 2000, 4000, 6000, 8000 }, data.Reader.GetChannelData("Half", out times));
                // The file carries the setup the outing was logged with, as it was saved.
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "Setup" + MetadataPackage.FileExtensionWithPeriod)), PdsFileDecoder.GetSetupBlob(data.Reader, out _).Data);
            }
        }

        /// <summary>
        /// Adds the device, sends it the setup (compiled), and offloads its outing into the file.
        /// </summary>
        private static IOuting Offload(Shell shell, IPAddress address, SetupPackage setup, string dataFile)
        {
            shell.Service.AddDevice(address);
            Assert.True(Shell.PumpUntil(() => shell.Service.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle), s_timeoutSeconds));
            EthernetDevice device = shell.Service.Devices.Single<EthernetDevice>();
            StandInMetadata.Send(device, setup, s_timeoutSeconds);
            Assert.True(Shell.PumpUntil(() => device.OffloadService != null, s_timeoutSeconds));

            device.OffloadService.Refresh(true);
            Assert.True(Shell.PumpUntil(() => device.OffloadService.Outings.Any(), s_timeoutSeconds));
            IOuting outing = device.OffloadService.Outings.Single();
            bool completed = false;
            outing.OffloadCompleted += (sender, e) => completed = true;
            outing.BeginOffload(dataFile);

            Assert.True(Shell.PumpUntil(() => completed, s_timeoutSeconds));
            return outing;
        }
    }
}
