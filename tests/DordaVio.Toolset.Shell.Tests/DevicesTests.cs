using System.Linq;
using System.Net;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Shell.Devices;
using Stubs.Device;
using Xunit;

namespace DordaVio.Toolset.Shell.Tests
{
    // The shell has an Assert class of its own.
    using Assert = Xunit.Assert;

    /// <summary>
    /// The devices section against the device stand-in, on an address no other test project uses.
    /// </summary>
    public class DevicesTests
    {
        private static readonly IPAddress s_address = IPAddress.Parse("127.0.0.51");

        // The discovery handlers send every 5 s, so a device added by address is found within about 15 s.
        private const int s_timeoutSeconds = 40;

        [Fact]
        public void TheSectionListsTheDeviceAddedByAddressAndRenamesIt()
        {
            using (DeviceStandIn.Start(s_address, new DeviceSettings { Name = "Car 2", SerialNumber = 42 }, null))
            using (var shell = new Shell())
            using (var section = shell.CreateDevicesSection())
            {
                // Without subnet discovery the section adds devices by address; its add panel shows while the list is empty.
                var addByAddress = Assert.IsType<AddDeviceByIpAddressViewModel>(section.AddDeviceViewModel);
                Assert.True(addByAddress.IsVisible);
                addByAddress.AddressToAdd = s_address;
                addByAddress.AddCommand.Execute(null);

                Assert.True(Shell.PumpUntil(() => section.Devices.OfType<DeviceViewModel>().Any(d => d.Device.State == DeviceStateType.Idle), s_timeoutSeconds));
                var device = section.Devices.OfType<DeviceViewModel>().Single();
                Assert.Equal(42, device.SerialNumber);
                Assert.False(addByAddress.IsVisible);
                Assert.Contains(shell.CommsManager.ConnectedDevices, d => d.SerialNumber == 42);

                device.Id = "Pit car";

                Assert.Equal("Pit car", shell.EthernetService.Devices.Single<EthernetDevice>().Id);
            }
        }

        [Fact]
        public void TheActiveDeviceIsActiveAgainAtTheNextStartOnceItIsFound()
        {
            string folder;
            using (DeviceStandIn.Start(s_address, new DeviceSettings { SerialNumber = 7 }, null))
            {
                using (var shell = new Shell(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ShellTests" + System.Guid.NewGuid().ToString("N"))))
                {
                    folder = shell.Folder;
                    shell.EthernetService.AddDevice(s_address);
                    Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle), s_timeoutSeconds));
                    shell.CommsManager.ActiveDevice = shell.EthernetService.Devices.Single<EthernetDevice>();
                }

                using (var shell = new Shell(folder))
                {
                    Assert.True(Shell.PumpUntil(() => shell.CommsManager.ActiveDevice != null, s_timeoutSeconds));
                    Assert.Equal(7, shell.CommsManager.ActiveDevice.SerialNumber);
                }
            }

            System.IO.Directory.Delete(folder, true);
        }
    }
}
