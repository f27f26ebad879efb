using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using Stubs.Device;
using Xunit;

namespace DordaVio.Toolset.Ethernet.Tests
{
    /// <summary>
    /// The service against the device stand-in. The stand-in's ports are fixed, so each test has
    /// its own loopback address (127.0.0.20-29 belong to this project): no stand-in of another test,
    /// nor one left over from a test before, answers in its place. A stand-in starts before the
    /// service: its UDP ports lie in the range the system picks the service's own ports from, so a
    /// service socket opened first may hold one of them, and the stand-in's bind then fails.
    /// </summary>
    public class EthernetServiceTests
    {
        // The discovery handlers send every 5 s: a device added by address is Idle after about 10 s.
        private const int s_timeoutSeconds = 20;

        [Fact]
        public void DeviceAddedByAddressIsFoundAndBroughtToIdle()
        {
            IPAddress address = IPAddress.Parse("127.0.0.21");
            using (DeviceStandIn.Start(address, new DeviceSettings { Name = "Car 2", SerialNumber = 42 }, null))
            using (var shell = new Shell())
            {
                EthernetDevice device = AddAndWaitForIdle(shell, address);

                Assert.Equal(42, device.SerialNumber);
                Assert.True(device.IsConnected);
            }
        }

        [Fact]
        public void RenamedDeviceReportsTheNewNameOnTheNextDiscovery()
        {
            IPAddress address = IPAddress.Parse("127.0.0.22");
            using (DeviceStandIn.Start(address, new DeviceSettings { Name = "Car 2" }, null))
            using (var shell = new Shell())
            {
                EthernetDevice device = AddAndWaitForIdle(shell, address);
                var rename = new EthernetRenameDeviceOperation("Pit car");
                bool? succeeded = null;

                ((IEthernetDeviceOperation)rename).Start(device.UtilitySocketHandler, "Car 2", device.IPEndPoints[string.Empty], ok => succeeded = ok);

                Assert.True(Shell.PumpUntil(() => rename.Step == RenameDeviceStep.Completed, s_timeoutSeconds));
                Assert.True(succeeded);
                Assert.True(Shell.PumpUntil(() => device.DevicePresenceContext.Details.DeviceName == "Pit car", s_timeoutSeconds));
            }
        }

        [Fact]
        public void DeviceClockIsSetToThePCClockWhileInitializing()
        {
            IPAddress address = IPAddress.Parse("127.0.0.23");
            // The stand-in's OS (utility message) port, where the PC reads and sets its clock.
            var osEndPoint = new IPEndPoint(address, new DeviceSettings().OSPort);
            using (DeviceStandIn.Start(address))
            using (var utility = new OSUtilitySocketHandler("Clock", false))
            {
                var replies = new List<UtilityMessage>();
                utility.MessageReceived += (s, e) => replies.Add(e.Message);
                utility.Start(new IPEndPoint(IPAddress.Any, 0), false);
                utility.SendMessage(new SetTimeMessage { Time = DateTime.Now.AddHours(-3) }, osEndPoint);
                Assert.True(Shell.PumpUntil(() => replies.Any(), s_timeoutSeconds));

                using (var shell = new Shell())
                {
                    AddAndWaitForIdle(shell, address);
                }

                replies.Clear();
                utility.SendMessage(new GetTimeMessage(), osEndPoint);
                Assert.True(Shell.PumpUntil(() => replies.OfType<GetTimeResponseMessage>().Any(), s_timeoutSeconds));
                Assert.InRange((DateTime.Now - replies.OfType<GetTimeResponseMessage>().First().Time).TotalSeconds, -10, 10);
            }
        }

        [Fact]
        public void VersionsReadFromTheDeviceBecomeItsComponents()
        {
            IPAddress address = IPAddress.Parse("127.0.0.24");
            // The stand-in's metadata names product 7 "Main".
            using (DeviceStandIn.Start(address, new DeviceSettings { ProductVersions = "7:0x10020300" }, null))
            using (var shell = new Shell(standInMetadata: true))
            {
                EthernetDevice device = AddAndWaitForIdle(shell, address);

                Assert.True(Shell.PumpUntil(() => device.Components.Any(c => c.Name == "Main"), s_timeoutSeconds));
                Assert.Equal(new Version(2, 3, 0, 0), device.Components.Cast<EthernetDeviceComponent>().Single(c => c.Name == "Main").Version);
            }
        }

        [Fact]
        public void ComponentWithATwoPartVersionIsReadBackAsSaved()
        {
            // As the service's persistence file keeps an auxiliary device's components.
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, new EthernetDeviceComponent("Sensor", "1.2", new Version(1, 2)));
                stream.Position = 0;

                Assert.Equal(new Version(1, 2), ((EthernetDeviceComponent)formatter.Deserialize(stream)).Version);
            }
        }

        [Fact]
        public void DeviceThatStopsAnsweringGoesToDisconnected()
        {
            IPAddress address = IPAddress.Parse("127.0.0.25");
            using (DeviceStandIn standIn = DeviceStandIn.Start(address))
            using (var shell = new Shell())
            {
                EthernetDevice device = AddAndWaitForIdle(shell, address);
                standIn.Dispose();

                Assert.True(Shell.PumpUntil(() => device.State == DeviceStateType.Disconnected, s_timeoutSeconds));
                Assert.False(device.IsConnected);
            }
        }

        private static EthernetDevice AddAndWaitForIdle(Shell shell, IPAddress address)
        {
            shell.Service.AddDevice(address);
            Assert.True(Shell.PumpUntil(() => shell.Service.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle), s_timeoutSeconds));
            return shell.Service.Devices.Single<EthernetDevice>();
        }
    }
}
