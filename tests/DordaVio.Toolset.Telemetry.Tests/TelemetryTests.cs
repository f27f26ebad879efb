using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DordaVio.DataAccess;
using DordaVio.Toolset.Telemetry.Service;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using Xunit;

namespace DordaVio.Toolset.Telemetry.Tests
{
    public class TelemetryTests
    {
        [Fact]
        public void FramesFromARadioGiveTheGoodChannelsValuesAndCountTheFrameWithABadChecksum()
        {
            using (var rig = new TelemetryRig(0x5101))
            {
                int port = TelemetryRig.FreePort(ProtocolType.Udp);
                TelemetryOptions options = null;
                TelemetryService service = rig.StartService("radio", o => options = o);
                UdpEthernetDecodeEngine radio = rig.AddUdpRadio(service, options, port);
                rig.InstallSetup(radio);

                var packets = new TelemetryRig.WatchClient(radio.NumberOfTelemetryPacketsName);
                var badPackets = new TelemetryRig.WatchClient(radio.NumberOfBadTelemetryPacketsName);
                radio.StatisticsWatchService.Subscribe(new IWatchClient[] { packets, badPackets });

                TelemetryRig.SendUdp(port, rig.FramesWithOneCorrupt());

                Assert.True(TelemetryRig.WaitFor(() => radio.WatchService != null));
                var engineSpeed = new TelemetryRig.WatchClient(TelemetryRig.EngineSpeed);
                var oilTemp = new TelemetryRig.WatchClient(TelemetryRig.OilTemp);
                radio.WatchService.Subscribe(new IWatchClient[] { engineSpeed, oilTemp });

                Assert.True(TelemetryRig.WaitFor(() => engineSpeed.Value == 4500 && oilTemp.Value == 82.25));
                Assert.True(TelemetryRig.WaitFor(() => packets.Value == 3 && badPackets.Value == 1));
                Assert.True(radio.IsDecodingData);
            }
        }

        [Fact]
        public void AToolsetServerServesARadiosDataToAToolsetClientThatDecodesTheSameValues()
        {
            using (var rig = new TelemetryRig(0x5102))
            {
                int radioPort = TelemetryRig.FreePort(ProtocolType.Udp);
                int serverPort = TelemetryRig.FreePort(ProtocolType.Tcp);
                TelemetryOptions serverOptions = null;
                TelemetryService server = rig.StartService("server", o => { serverOptions = o; o.IsTelemetryServer = true; o.ToolsetClientsPort = serverPort; });
                Assert.Equal(TelemetryServiceStatus.Running, server.Status);
                UdpEthernetDecodeEngine radio = rig.AddUdpRadio(server, serverOptions, radioPort);
                rig.InstallSetup(radio);

                TelemetryOptions clientOptions = null;
                TelemetryService client = rig.StartService("client", o => clientOptions = o);
                var remoteRadio = new RemoteRadioDecodeEngine(radio.Name, "Server", "127.0.0.1", new IPEndPoint(IPAddress.Loopback, serverPort),
                    rig.Cache, new PropertyDatabases.ChannelDatabase(), new Offload.OffloadOptions(rig.File("remote.offload"), null, false), clientOptions, client);
                try
                {
                    var remotePackets = new TelemetryRig.WatchClient(remoteRadio.NumberOfTelemetryPacketsName);
                    remoteRadio.StatisticsWatchService.Subscribe(new[] { remotePackets });

                    // The server forwards only once the client's data stream has started.
                    Assert.True(TelemetryRig.WaitFor(() =>
                    {
                        TelemetryRig.SendUdp(radioPort, rig.FramesWithOneCorrupt());
                        Thread.Sleep(200);
                        return remotePackets.Value >= 3;
                    }));
                    Assert.True(TelemetryRig.WaitFor(() => remoteRadio.IsDecodingData && remoteRadio.WatchService != null));

                    // Without the server's radio, the outing's values can only come from the client.
                    server.Dispose();
                    var engineSpeed = new TelemetryRig.WatchClient(TelemetryRig.EngineSpeed);
                    var oilTemp = new TelemetryRig.WatchClient(TelemetryRig.OilTemp);
                    remoteRadio.WatchService.Subscribe(new IWatchClient[] { engineSpeed, oilTemp });

                    Assert.True(TelemetryRig.WaitFor(() => engineSpeed.Value == 4500 && oilTemp.Value == 82.25));
                }
                finally
                {
                    remoteRadio.Dispose();
                }
            }
        }

        [Fact]
        public void ADataAnalysisClientOfTheServiceGetsTheOutingsSetupAndTheRadiosDecodedValues()
        {
            using (var rig = new TelemetryRig(0x5106))
            {
                int radioPort = TelemetryRig.FreePort(ProtocolType.Udp);
                int dataAnalysisPort = TelemetryRig.FreePort(ProtocolType.Tcp);
                TelemetryOptions options = null;
                TelemetryService service = rig.StartService("analysis", o => { options = o; o.DataAnalysisClientsPort = dataAnalysisPort; });
                UdpEthernetDecodeEngine radio = rig.AddUdpRadio(service, options, radioPort);
                rig.InstallSetup(radio);
                TelemetryRig.SendUdp(radioPort, rig.FramesWithOneCorrupt());

                DordaVio.DataAccess.Tests.Sta.Run(() =>
                {
                    using (RTReader reader = DirectConnectionRTReader.Connect(DirectConnectionRTReaderSettings.Default, "127.0.0.1", (ushort)dataAnalysisPort))
                    {
                        // The setup is published only once the sender has configured its provider.
                        Assert.True(TelemetryRig.WaitFor(() => reader.Reader.GetAllChannelNames().Contains(TelemetryRig.EngineSpeed)));
                        Assert.Equal("Car", reader.Reader.GetOutingInformation().Name);

                        reader.RequestChannels(new[] { TelemetryRig.EngineSpeed });
                        // Samples decoded before the request are not served: later seconds are sent until one is.
                        int second = 1700000003;
                        Assert.True(TelemetryRig.WaitFor(() =>
                        {
                            TelemetryRig.SendUdp(radioPort, TelemetryRig.Frame(rig.ChannelPacket(second++, 4500, 82.25f)));
                            Thread.Sleep(200);
                            return reader.Reader.GetChannelData(TelemetryRig.EngineSpeed, out _).Contains(4500);
                        }));
                    }
                });
            }
        }

        [Fact]
        public void TheOptionsAndSourcesSavedAreLoadedBack()
        {
            using (var rig = new TelemetryRig(0x5103))
            {
                string path = rig.File("telemetry.options");
                using (var options = new TelemetryOptions(path, false))
                {
                    options.LoggingMode = LoggingMode.OnEvent | LoggingMode.FixedInterval;
                    options.LoggingUpdateInterval = TimeSpan.FromMinutes(2);
                    options.IsTelemetryServer = true;
                    options.ToolsetClientsPort = 6001;
                    options.DataAnalysisClientsPort = 6002;
                    options.NewOutingOnOutingNumberChange = true;
                    options.IsConnectedPCTelemetryEnabled = false;

                    var gsm = (GsmSerialRadio)options.Sources.Create(SourceType.GsmSerialRadio);
                    gsm.SerialPort = "COM3";
                    gsm.BaudRate = 38400;
                    gsm.Parity = Parity.Even;
                    gsm.PhoneNumber = "+441234567890";
                    gsm.RedialTimeout = TimeSpan.FromSeconds(30);
                    options.Sources.Add(gsm);

                    var udp = (UdpEthernetRadio)options.Sources.Create(SourceType.UdpEthernetRadio);
                    udp.Location = "127.0.0.2";
                    udp.Port = 5005;
                    options.Sources.Add(udp);
                }

                var loaded = new TelemetryOptions(path, false);

                Assert.False(loaded.LoadErrors);
                Assert.Equal(LoggingMode.OnEvent | LoggingMode.FixedInterval, loaded.LoggingMode);
                Assert.Equal(TimeSpan.FromMinutes(2), loaded.LoggingUpdateInterval);
                Assert.True(loaded.IsTelemetryServer);
                Assert.Equal(6001, loaded.ToolsetClientsPort);
                Assert.Equal(6002, loaded.DataAnalysisClientsPort);
                Assert.True(loaded.NewOutingOnOutingNumberChange);
                Assert.False(loaded.IsConnectedPCTelemetryEnabled);

                var gsmLoaded = loaded.Sources.OfType<GsmSerialRadio>().Single();
                Assert.Equal(new object[] { "COM3", 38400, Parity.Even, "+441234567890", TimeSpan.FromSeconds(30), "Radio 1" },
                    new object[] { gsmLoaded.SerialPort, gsmLoaded.BaudRate, gsmLoaded.Parity, gsmLoaded.PhoneNumber, gsmLoaded.RedialTimeout, gsmLoaded.Name });
                var udpLoaded = loaded.Sources.OfType<UdpEthernetRadio>().Single();
                Assert.Equal(new object[] { "127.0.0.2", 5005, "Radio 2" }, new object[] { udpLoaded.Location, udpLoaded.Port, udpLoaded.Name });
            }
        }

        [Fact]
        public void SourcesWhoseLocationWasNeverSetAreSavedAndLoadedBackWithNoAddress()
        {
            using (var rig = new TelemetryRig(0x5105))
            {
                string path = rig.File("unset.options");
                using (var options = new TelemetryOptions(path, false))
                {
                    foreach (SourceType type in new[] { SourceType.ToolsetServer, SourceType.UdpEthernetRadio, SourceType.CustomEthernetRadio })
                        options.Sources.Add(options.Sources.Create(type));
                }

                var loaded = new TelemetryOptions(path, false);

                Assert.False(loaded.LoadErrors);
                Assert.Equal(new[] { IPAddress.None, IPAddress.None, IPAddress.None }, new[] { loaded.Sources.OfType<ToolsetServerSource>().Single().Address,
                    loaded.Sources.OfType<UdpEthernetRadio>().Single().Address, loaded.Sources.OfType<CustomEthernetRadio>().Single().Address });
            }
        }

        [Fact]
        public void OptionsWrittenByANewerVersionAreReportedAndTheDefaultsUsed()
        {
            using (var rig = new TelemetryRig(0x5104))
            {
                string path = rig.File("newer.options");
                File.WriteAllBytes(path, BitConverter.GetBytes(99));

                var options = new TelemetryOptions(path, true);

                Assert.True(options.LoadErrors);
                Assert.Equal(LoggingMode.None, options.LoggingMode);
                Assert.Equal(TimeSpan.FromMinutes(5), options.LoggingUpdateInterval);
                Assert.Empty(options.Sources);
                Assert.False(options.IsConnectedPCTelemetryEnabled);
            }
        }
    }
}
