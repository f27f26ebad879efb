using System;
using System.IO;
using System.Linq;
using System.Net;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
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
        public void SetupMadeWithTheSetupsPartIsSentAndTheDeviceReportsItsIdentifier()
        {
            IPAddress address = IPAddress.Parse("127.0.0.28");
            string setupFile = Path.Combine(Path.GetTempPath(), "StandInSetup" + Guid.NewGuid().ToString("N") + MetadataPackage.FileExtensionWithPeriod);
            try
            {
                using (DeviceStandIn.Start(address))
                using (var shell = new Shell(standInMetadata: true))
                using (var setup = new SetupPackage(setupFile, SetupPackage.GetDeviceFromConfiguration()))
                {
                    setup.SaveToCurrentPackage();
                    shell.Service.AddDevice(address);
                    Assert.True(Shell.PumpUntil(() => shell.Service.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle), s_timeoutSeconds));
                    EthernetDevice device = shell.Service.Devices.Single<EthernetDevice>();

                    // As the shell sends a setup: compiled into the send cache, then sent to the main device.
                    Assert.True(SetupCompiler.CompileSetup(setup));
                    var progress = new SendProgress(setup.Setup.UniqueIdentifier, MetadataContext.Current.Key.AssemblyVersion, new[] { string.Empty });
                    device.BeginSend(progress);

                    Assert.True(Shell.PumpUntil(() => progress.Result != null, s_timeoutSeconds));
                    Assert.True(progress.Result, progress.Summary);
                    // The stand-in restarted into the setup stored and reports it.
                    Assert.Equal(setup.Setup.UniqueIdentifier, device.SetupIdentifier);
                }
            }
            finally
            {
                File.Delete(setupFile);
            }
        }
    }
}
