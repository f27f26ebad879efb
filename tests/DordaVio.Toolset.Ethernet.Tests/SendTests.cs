using System;
using System.IO;
using System.Linq;
using System.Net;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Nodes;
using Stubs.Device;
using Xunit;

namespace DordaVio.Toolset.Ethernet.Tests
{
    /// <summary>
    /// Sending a setup made with the setups part to the device stand-in, with its metadata installed.
    /// </summary>
    public class SendTests
    {
        private const int s_timeoutSeconds = 20;

        [Fact]
        public void ASentSetupIsReportedByTheDeviceAndCarriesItselfAndItsChannels()
        {
            IPAddress address = IPAddress.Parse("127.0.0.28");
            string setupFile = Path.Combine(Path.GetTempPath(), "StandInSetup" + Guid.NewGuid().ToString("N") + MetadataPackage.FileExtensionWithPeriod);
            string readFile = null;
            try
            {
                using (DeviceStandIn.Start(address))
                using (var shell = new Shell(standInMetadata: true))
                using (SetupPackage setup = StandInMetadata.CreateSetup(setupFile, "Rpm=1000", "Ratio=2"))
                {
                    var math = setup.Setup.SetupNodes.OfType<MathNode>().Single().Channels;
                    math.Single(channel => channel.Name == "Rpm").Quantity = Quantity.AngularVelocity;
                    math.Single(channel => channel.Name == "Ratio").UserUnit = "x";
                    setup.SaveToCurrentPackage();
                    shell.Service.AddDevice(address);
                    Assert.True(Shell.PumpUntil(() => shell.Service.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle), s_timeoutSeconds));
                    EthernetDevice device = shell.Service.Devices.Single<EthernetDevice>();

                    // As the shell sends a setup: compiled into the send cache, then sent to the main device, which
                    // restarts into the setup stored and reports it.
                    StandInMetadata.Compile(setup);
                    StandInMetadata.Send(device, setup, s_timeoutSeconds);

                    // Its PC private data set, which the service read back from the device, tells the setup's name, its
                    // channels as they are in the setup, and that it logs them.
                    Assert.True(shell.Service.PCPrivateDataSetCache.TryOpenDataSetRead(setup.Setup.UniqueIdentifier, out Stream stream));
                    using (stream)
                    using (IDataSetStore pcPrivate = DataSetStoreOperations.GetPCPrivateDataSetStore(stream))
                    {
                        Assert.Equal(setup.Setup.Name, new SetupInformationDataSet(pcPrivate).SetupName);
                        var channels = new ChannelInformationDataSet(pcPrivate).Channels;
                        Assert.Equal(new[] { "Ratio", "Rpm" }, channels.Keys.OrderBy(name => name, StringComparer.Ordinal));
                        Assert.Equal(Tuple.Create(Quantity.AngularVelocity, DataType.F32, true), Tuple.Create(channels["Rpm"].Quantity, channels["Rpm"].DataType, channels["Rpm"].IsAvailableForWatch));
                        Assert.Equal(Tuple.Create(Quantity.User, "x"), Tuple.Create(channels["Ratio"].Quantity, channels["Ratio"].UserUnit));
                        var logged = new LoggedChannelsDataSet(pcPrivate, false);
                        Assert.True(logged.IsChannelExplicitlyLogged("Rpm") && logged.IsChannelExplicitlyLogged("Ratio"));
                    }

                    // Read from the device, it is the setup sent.
                    Assert.True(device.CanRead);
                    device.Read(out readFile, out string setupName);
                    Assert.Equal(Path.GetFileNameWithoutExtension(setupFile), setupName);
                    using (var read = new SetupPackage(readFile, SetupPackage.GetDeviceFromConfiguration()))
                    {
                        Assert.Equal(setup.Setup.UniqueIdentifier, read.Setup.UniqueIdentifier);
                        Assert.Equal(new[] { "Rpm", "Ratio" }, read.Setup.SetupNodes.OfType<MathNode>().Single().Channels.Select(channel => channel.Name));
                    }
                }
            }
            finally
            {
                File.Delete(setupFile);
                if (readFile != null)
                {
                    File.Delete(readFile);
                }
            }
        }
    }
}
