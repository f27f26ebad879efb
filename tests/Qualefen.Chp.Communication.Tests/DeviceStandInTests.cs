using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;
using Qualefen.Chp.Communication.Discovery;
using Qualefen.Chp.Communication.OSMessages;
using Stubs.Device;
using Xunit;

namespace Qualefen.Chp.Communication.Tests
{
    /// <summary>
    /// The project's own socket handlers against the device stand-in. Its ports are fixed per
    /// address, so these tests share one (not used by other test projects) and run one after
    /// another (one class).
    /// </summary>
    public class DeviceStandInTests
    {
        private static readonly IPAddress s_address = IPAddress.Parse("127.0.0.30");
        private static readonly DeviceSettings s_settings = new DeviceSettings { Name = "Car 7", SerialNumber = 4711, MetafileName = "Logger", OSVersion = "2.1.0", BootVersion = "1.4.2", ApplicationVersion = "3.0.7" };
        private static readonly DeviceInfo s_key = new DeviceInfo("Logger", null, 4711, false);
        /// <summary>The keep-alive end point a big-endian device reports: its discovery port.</summary>
        private static readonly IPEndPoint s_keepAlive = new IPEndPoint(s_address, 50000);

        [Fact]
        public void DiscoveryFindsTheDeviceAndItsConnectionReportsNameSerialNumberAndVersions()
        {
            using (StartDevice())
            // As the program runs it with subnet discovery off: only the addresses added are asked.
            using (var discovery = new EthernetDiscovery(new SameNameCache(), false))
            {
                discovery.AddRemoteAddress(s_address);
                discovery.Start();
                // The handlers start before they are given the address, so the first request goes
                // out at the second 5 s discovery cycle and its reply is reported at the third
                // (about 10 s): the wait leaves a slow machine room beyond that.
                Assert.True(PumpUntil(() => discovery.DevicesOnNetwork.Any(), 30));

                var info = Assert.IsType<DeviceInfo>(Assert.Single(discovery.DevicesOnNetwork));
                Assert.Equal(s_key, info);
                var details = discovery.GetContext(info).Details;
                Assert.Equal("Car 7", details.DeviceName);

                var device = new ConnectableDevice(info);
                using (Connect(device, details.ConnectivityEndPoint, details.LocalIPAddress))
                {
                    Assert.Equal("Car 7", device.Details.ApplicationDeviceName);
                    Assert.Equal(new[] { "1.4.2", "2.1.0", "3.0.7" }, new[] { device.Details.BootVersion, device.Details.OSVersion, device.Details.ApplicationVersion });
                }
            }
        }

        [Fact]
        public void HeldConnectionIsDroppedWhenTheDeviceStopsAnswering()
        {
            var device = new ConnectableDevice(s_key);
            var standIn = StartDevice();
            using (standIn)
            using (Connect(device, s_keepAlive, IPAddress.Loopback))
            {
                standIn.Dispose();

                Assert.True(PumpUntil(() => device.Details == null));
            }
        }

        [Fact]
        public void RenamedDeviceReportsItsNewName()
        {
            var device = new ConnectableDevice(s_key);
            using (StartDevice())
            using (Connect(device, s_keepAlive, IPAddress.Loopback))
            using (var utility = new OSUtilitySocketHandler(s_key.ToString(), false))
            {
                var replies = new List<UtilityMessage>();
                utility.MessageReceived += (s, e) => replies.Add(e.Message);
                utility.Start(new IPEndPoint(IPAddress.Any, 0), false);

                utility.SendMessage(new RenameMessage { Name = "Pit car" }, new IPEndPoint(s_address, device.Details.OSPort));

                // A reply later than the handler's 200 ms retry comes twice (the second unsolicited): the first answers.
                Assert.True(PumpUntil(() => replies.Any()));
                Assert.Equal(OSError.Success, Assert.IsType<AcknowledgementMessage>(replies[0]).ErrorCode);
                Assert.True(PumpUntil(() => device.Details?.ApplicationDeviceName == "Pit car"));
            }
        }

        [Fact]
        public void StoredDataSetIsRetrievedWithTheSameBytes()
        {
            var data = Enumerable.Range(0, 40000).Select(i => (byte)(i * 31 % 253)).ToArray();
            using (StartDevice())
            using (var handler = StartDataSets())
            {
                var store = new StoreDataSetMessage { DataSetName = "Engine map" };
                store.SetData(data);
                Assert.Equal(data.Length, Assert.IsType<StoredDataSetMessage>(Send(handler, store)).BytesWritten);

                var retrieved = Assert.IsType<RetrievedDataSetMessage>(Send(handler, new RetrieveDataSetMessage { DataSetName = "Engine map" }));

                Assert.Equal(OSError.None, retrieved.ErrorCode);
                Assert.Equal(data, retrieved.GetData());
            }
        }

        [Fact]
        public void RetrieveOfADataSetTheDeviceDoesNotHoldAnswersFileNotFound()
        {
            using (StartDevice())
            using (var handler = StartDataSets())
            {
                var retrieved = Assert.IsType<RetrievedDataSetMessage>(Send(handler, new RetrieveDataSetMessage { DataSetName = "Missing" }));

                Assert.Equal(OSError.FileNotFound, retrieved.ErrorCode);
            }
        }

        [Fact]
        public void DataSetSendThatTimedOutBeforeItWasAllWrittenCanBeSentAgain()
        {
            // A device that takes the connection and then stalls: it reads nothing, so the message cannot all be written.
            var device = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            device.Start();
            using (var handler = new AsyncDataSetSocketHandler((IPEndPoint)device.LocalEndpoint, TimeSpan.FromSeconds(1), false))
            using (var notDisconnected = new ManualResetEvent(false))
            {
                Assert.Equal(SocketHandlerResult.Succeeded, handler.Connect(CancellationToken.None, notDisconnected, () => { }).Result);
                var store = new StoreDataSetMessage { DataSetName = "Engine map" };
                store.SetData(new byte[64 << 20]);
                Func<Exception> send = () => Assert.Throws<AggregateException>(() => handler.SendMessage(store, null, CancellationToken.None, notDisconnected, () => { }).Result).InnerException;

                Assert.IsType<TimeoutException>(send());
                // The retry times out as the first send did, where it was refused as still being sent.
                Assert.IsType<TimeoutException>(send());
            }
            device.Stop();
        }

        [Fact]
        public void DataSetSendAgainAfterTheDeviceClosedTheConnectionFailsAtOnce()
        {
            // A device that reads the request and then closes the connection without an answer.
            var device = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            device.Start();
            using (var handler = new AsyncDataSetSocketHandler((IPEndPoint)device.LocalEndpoint, TimeSpan.FromSeconds(1), false))
            using (var notDisconnected = new ManualResetEvent(false))
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                Assert.Equal(SocketHandlerResult.Succeeded, handler.Connect(CancellationToken.None, notDisconnected, () => { }).Result);
                var closed = System.Threading.Tasks.Task.Run(() => { using (var client = device.AcceptTcpClient()) { client.GetStream().ReadByte(); } });
                Func<SocketHandlerResult> send = () => handler.SendMessage(new RetrieveDataSetMessage { DataSetName = "Engine map" }, null, cancel.Token, notDisconnected, () => { }).Result;

                Assert.Equal(SocketHandlerResult.Failed, send());
                closed.Wait();
                // The retry is told the connection is gone, where it waited until cancelled.
                Assert.Equal(SocketHandlerResult.Failed, send());
            }
            device.Stop();
        }

        /// <summary>
        /// The handlers raise their events on the dispatcher of the thread that makes them, as the
        /// program's UI thread. Mono makes a thread's dispatcher only when it is first asked for, so
        /// it is made before the handlers.
        /// </summary>
        private static DeviceStandIn StartDevice()
        {
            Assert.NotNull(Dispatcher.CurrentDispatcher);
            return DeviceStandIn.Start(s_address, s_settings, null);
        }

        /// <summary>
        /// As the Ethernet service does for a discovered device: a connection handler on its
        /// keep-alive end point, the device added, then started from the local address that reaches
        /// it. Returns once the device is connected.
        /// </summary>
        private static ConnectedSocketHandler Connect(ConnectableDevice device, IPEndPoint endPoint, IPAddress localAddress)
        {
            var connection = new ConnectedSocketHandler(endPoint, ConnectionType.Main, new SameNameCache(), null, false, false, false, false);
            connection.Add(device);
            connection.Initialize(localAddress);
            Assert.True(PumpUntil(() => device.Details != null));
            return connection;
        }

        private static DataSetSocketHandler StartDataSets()
        {
            var handler = new DataSetSocketHandler(false);
            var connected = false;
            handler.SocketConnected += (s, e) => connected = true;
            handler.Start(new IPEndPoint(s_address, s_settings.OSPort));
            Assert.True(PumpUntil(() => connected));
            return handler;
        }

        private static DataSetMessage Send(DataSetSocketHandler handler, DataSetMessage message)
        {
            DataSetMessage reply = null;
            EventHandler<DataSetMessageReceivedEventArgs> onReply = (s, e) => reply = e.Message;
            handler.MessageReceived += onReply;
            handler.SendMessage(message);
            Assert.True(PumpUntil(() => reply != null));
            handler.MessageReceived -= onReply;
            return reply;
        }

        /// <summary>
        /// Runs this thread's dispatcher until the condition holds or the time has passed.
        /// </summary>
        private static bool PumpUntil(Func<bool> condition, int seconds = 10) => DordaVio.Toolset.Ethernet.Tests.Shell.PumpUntil(condition, seconds);

        private sealed class SameNameCache : IFirmwareCompatibilityCache
        {
            public event EventHandler CacheUpdated { add { } remove { } }
            public event EventHandler CacheReset { add { } remove { } }
            public string ObtainCompatibleMetafileName(string firmwareName) { return firmwareName; }
            public bool IsFirmwareCompatible(string firmwareName, Version deviceVersion, string deviceName) { return firmwareName == deviceName; }
            public void Add(string firmwareName, string compatibleName, Version version) { }
        }

        /// <summary>
        /// The connection's view of a device: the details of its current connection, none while
        /// disconnected.
        /// </summary>
        private sealed class ConnectableDevice : IConnectableDevice
        {
            public ConnectableDevice(DeviceInfo info) { Info = info; }
            public DeviceInfo Info { get; }
            public ConnectedDeviceDetails Details { get; private set; }
            public event EventHandler IsResetPendingChanged { add { } remove { } }
            public IList<string> AncillariesRequiringSetupSendRequest { get; } = new List<string>();
            public void ConnectMainDevice(ConnectedDeviceDetails details, IEnumerable<DeviceComponent> components) { Details = details; }
            public void Disconnect() { Details = null; }
            public void DisconnectAncillary(string ancillaryName) { }
            public void DisconnectAuxiliary(AuxiliaryDeviceInfo auxiliaryKey) { }
            public void AssociateAuxiliaryDevice(AuxiliaryDeviceInfo auxiliaryKey, IPEndPoint ipEndPoint) { }
            public void AssociateAncillaryDevice(string name, IPEndPoint ipEndPoint) { }
            public void SetAncillaryDeviceComponents(string name, IEnumerable<DeviceComponent> components) { }
            public void SetAuxiliaryDeviceComponents(string name, IEnumerable<DeviceComponent> components) { }
        }
    }
}
