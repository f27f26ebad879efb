using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using DordaVio.Sockets;
using Xunit;
using Socket = DordaVio.Sockets.Socket;
using SocketException = DordaVio.Sockets.SocketException;

namespace DordaVio.Sockets.Tests
{
    public class SocketsTests
    {
        private static readonly TimeSpan s_wait = TimeSpan.FromSeconds(10);

        /// <summary>Records the notifications by name; the actions let a test answer them.</summary>
        private sealed class Sink : ISocketNotifications
        {
            public readonly List<string> Calls = new List<string>();
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public Action<object> Connected = s => { };
            public Action<object, SocketException> ConnectFailed = (s, e) => { };
            public Action<object> Read = s => { };
            public Action<object> Write = s => { };

            public void Add(string call) { lock (Calls) { Calls.Add(call); } }

            public void OnConnect(object sender) { Add("Connect"); Connected(sender); }
            public void OnConnectFailed(object sender, SocketException exception) { Add("ConnectFailed"); ConnectFailed(sender, exception); }
            public void OnDisconnect(object sender) { Add("Disconnect"); Done.Set(); }
            public void OnRead(object sender) { Read(sender); }
            public void OnWrite(object sender) { Write(sender); }
            public void OnTimeout(object sender) { Add("Timeout"); Done.Set(); }
        }

        private sealed class ListenSink : IListeningSocketNotifications
        {
            public Action<ListeningSocket> Accept = s => { };
            public void OnAccept(object sender) { Accept((ListeningSocket)sender); }
        }

        private static unsafe string ReadAll(Socket socket)
        {
            var buffer = new byte[256];
            var text = new StringBuilder();
            int count;
            fixed (byte* p = buffer)
            {
                while ((count = socket.Read(p, 0, buffer.Length)) > 0)
                {
                    text.Append(Encoding.ASCII.GetString(buffer, 0, count));
                }
            }
            return text.ToString();
        }

        [Fact]
        public void TcpEcho_NotificationsArriveInOrder()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var echo = new Thread(() =>
            {
                using (var client = server.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var data = new byte[5];
                    for (int read = 0; read < data.Length; read += stream.Read(data, read, data.Length - read)) { }
                    stream.Write(data, 0, data.Length);
                }
            }) { IsBackground = true };
            echo.Start();

            var sink = new Sink();
            string received = "";
            bool written = false;
            sink.Connected = s => ((Socket)s).StartWriting();
            sink.Write = s =>
            {
                if (written) return;
                unsafe
                {
                    fixed (byte* p = Encoding.ASCII.GetBytes("hello"))
                    {
                        Assert.Equal(5, ((Socket)s).Write(p, 0, 5));
                    }
                }
                written = true;
                sink.Add("Write");
            };
            sink.Read = s =>
            {
                received += ReadAll((Socket)s);
                if (received.Length == 5) sink.Add("Read");
            };
            using (var socket = new Socket(sink, -1, "Echo test"))
            {
                socket.Connect(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)server.LocalEndpoint).Port), IPAddress.Any);
                Assert.True(sink.Done.WaitOne(s_wait));
            }
            server.Stop();

            Assert.Equal("hello", received);
            Assert.Equal(new[] { "Connect", "Write", "Read", "Disconnect" }, sink.Calls);
        }

        [Fact]
        public void Connect_WhereNothingListens_EndsInConnectFailed_AndTheSinkMayDisposeTheSocket()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var sink = new Sink();
            var socket = new Socket(sink);
            SocketException failure = null;
            sink.ConnectFailed = (s, e) =>
            {
                failure = e;
                socket.Dispose();
                sink.Done.Set();
            };
            socket.Connect(new IPEndPoint(IPAddress.Loopback, port), IPAddress.Any);

            Assert.True(sink.Done.WaitOne(s_wait));
            Assert.Equal(new[] { "ConnectFailed" }, sink.Calls);
            Assert.Contains("10061", failure.Message);
            Assert.False(failure.IsTerminalSocketError);
        }

        [Fact]
        public void ListeningSocket_AcceptsAConnection()
        {
            var serverSink = new Sink();
            string received = "";
            serverSink.Read = s =>
            {
                received += ReadAll((Socket)s);
                if (received == "ping") serverSink.Done.Set();
            };
            Socket accepted = null;
            var acceptedEvent = new ManualResetEvent(false);
            var listenSink = new ListenSink { Accept = l => { accepted = l.Accept(serverSink, -1, "Accepted test"); acceptedEvent.Set(); } };

            using (var listener = new ListeningSocket(listenSink, "Listen test"))
            {
                listener.Listen(new IPEndPoint(IPAddress.Loopback, 0));
                int port = listener.LocalEndPoint.Port;
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    client.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                    Assert.True(serverSink.Done.WaitOne(s_wait) && acceptedEvent.WaitOne(s_wait));
                    Assert.Equal(port, accepted.LocalEndPoint.Port);
                }
                accepted.Dispose();
            }
            Assert.Equal("Connect", serverSink.Calls.First());
        }

        [Fact]
        public unsafe void UdpDatagram_IsSentAndReceived()
        {
            var receiverSink = new Sink();
            string received = null;
            IPEndPoint from = null;
            receiverSink.Read = s =>
            {
                var buffer = new byte[64];
                fixed (byte* p = buffer)
                {
                    int count = ((UdpSocket)s).Read(p, 0, buffer.Length, out from);
                    received = Encoding.ASCII.GetString(buffer, 0, count);
                }
                receiverSink.Done.Set();
            };
            using (var receiver = new UdpSocket(receiverSink, -1, "Udp receiver"))
            using (var sender = new UdpSocket(new Sink(), -1, "Udp sender"))
            {
                receiver.Initialize(new IPEndPoint(IPAddress.Loopback, 0));
                sender.Initialize(new IPEndPoint(IPAddress.Loopback, 0));
                fixed (byte* p = Encoding.ASCII.GetBytes("datagram"))
                {
                    Assert.Equal(8, sender.Write(p, 0, 8, receiver.LocalEndPoint));
                }

                Assert.True(receiverSink.Done.WaitOne(s_wait));
                Assert.Equal("datagram", received);
                Assert.Equal(sender.LocalEndPoint, from);
            }
        }

        [Fact]
        public void IcmpEcho_ToLoopback_IsAnswered()
        {
            using (var echo = new IcmpEcho())
            {
                Assert.True(echo.Send(IPAddress.Loopback, IPAddress.Loopback, 2000));
            }
        }

        [Fact]
        public void LocalAddressForALoopbackDestination_IsLoopback()
        {
            var device = IPAddress.Parse("127.0.0.5");
            IPAddress local;

            Assert.True(Routing.GetLocalAddressForDestination(device, out local));
            Assert.Equal(IPAddress.Loopback, local);
            Assert.True(EthernetAdapter.GetLocalAddressForDestination(device, out local));
            Assert.Equal(IPAddress.Loopback, local);
            Assert.True(Routing.GetLocalAddressForDestinationUsingIcmpEcho(IPAddress.Loopback, device, out local));
            Assert.Equal(IPAddress.Loopback, local);
        }

        [Fact]
        public void SetTimeout_OnAnIdleSocket_BringsOnTimeout()
        {
            var sink = new Sink();
            using (var socket = new UdpSocket(sink, -1, "Timeout test"))
            {
                socket.Initialize(new IPEndPoint(IPAddress.Loopback, 0));
                Assert.False(sink.Done.WaitOne(200));

                socket.SetTimeout(50);
                Assert.True(sink.Done.WaitOne(s_wait));
            }
        }

        [Fact]
        public void Listen_OnAPortInUse_ThrowsPortInUse()
        {
            using (var first = new ListeningSocket(new ListenSink()))
            using (var second = new ListeningSocket(new ListenSink()))
            {
                first.Listen(new IPEndPoint(IPAddress.Loopback, 0));

                var error = Assert.Throws<SocketException>(() => second.Listen(first.LocalEndPoint));
                Assert.StartsWith("Port in use", error.Message);
            }
        }

        [Fact]
        public void SocketException_KeepsItsTerminalFlagThroughSerialization()
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, new SocketException("Failed", 10047));
                stream.Position = 0;

                Assert.True(((SocketException)formatter.Deserialize(stream)).IsTerminalSocketError);
            }
        }
    }
}
