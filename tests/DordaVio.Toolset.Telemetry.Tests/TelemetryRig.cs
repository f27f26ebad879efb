using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Service;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordaVio.Toolset.Telemetry.Tests
{
    /// <summary>
    /// What the telemetry tests share: a folder for the caches and options, a setup whose PC
    /// private describes two telemetry channels on table 0 (EngineSpeed S16 and OilTemp F32, both
    /// at 1 Hz, little-endian), its telemetry key in the decode cache, and the radio frames a car
    /// sends with it.
    /// </summary>
    internal sealed class TelemetryRig : IDisposable
    {
        public const string EngineSpeed = "EngineSpeed";
        public const string OilTemp = "OilTemp";

        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "TelemetryTests", Guid.NewGuid().ToString("N"));
        private readonly List<IDisposable> m_disposables = new List<IDisposable>();

        public TelemetryRig(ushort telemetryKey)
        {
            Directory.CreateDirectory(m_folder);
            TelemetryKey = telemetryKey;
            SetupIdentifier = Guid.NewGuid();
            Cache = new PCPrivateDataSetCache(Path.Combine(m_folder, "PCPrivate"));
        }

        public ushort TelemetryKey { get; }

        public Guid SetupIdentifier { get; }

        public PCPrivateDataSetCache Cache { get; }

        public string File(string name) => Path.Combine(m_folder, name);

        /// <summary>
        /// Starts a telemetry service with no data analysis server.
        /// </summary>
        public TelemetryService StartService(string name, Action<TelemetryOptions> configure)
        {
            var options = new TelemetryOptions(File(name + ".options"), false) { DataAnalysisClientsPort = 0 };
            configure(options);
            var service = new TelemetryService(Cache, new ChannelDatabase(), options, new OffloadOptions(File(name + ".offload"), null, false), new DeviceCategories());
            m_disposables.Add(service);
            return service;
        }

        public UdpEthernetDecodeEngine AddUdpRadio(TelemetryService service, TelemetryOptions options, int port)
        {
            var radio = (UdpEthernetRadio)options.Sources.Create(SourceType.UdpEthernetRadio);
            radio.Location = IPAddress.Loopback.ToString();
            radio.Port = port;
            options.Sources.Add(radio);
            return service.DecodeEngines.OfType<UdpEthernetDecodeEngine>().Single();
        }

        /// <summary>
        /// Puts the setup's PC private in the cache (named statistics channels as the radio names
        /// them) and its telemetry key in the decode cache.
        /// </summary>
        public void InstallSetup(RadioDecodeEngine radio)
        {
            string packed = Path.Combine(m_folder, "Setup");
            using (IDataSetStore root = new MemoryBackedDataSetStore())
            {
                IDataSetStore pcPrivate = root.Stores[DataSetStoreOperations.PCPrivateStoreName];

                new SetupInformationDataSet(SetupIdentifier, "Race", DateTime.Now, string.Empty, 0, "Car", true, "Car", new Version(1, 0), "Car", false).CreateDataSet(pcPrivate);

                var channels = new ChannelInformationDataSet(SetupIdentifier, new MemoryStream());
                channels.AddChannel(new ChannelInformation(EngineSpeed, 1, DataType.S16, Quantity.None, "rpm", false, false, string.Empty, Enumerable.Empty<string>()));
                channels.AddChannel(new ChannelInformation(OilTemp, 2, DataType.F32, Quantity.Temperature, string.Empty, false, false, string.Empty, Enumerable.Empty<string>()));
                channels.CreateDataSet(pcPrivate);

                var telemetry = new TelemetryChannelsDataSet(SetupIdentifier);
                telemetry.AddChannel(0, EngineSpeed, 1, false);
                telemetry.AddChannel(0, OilTemp, 1, false);
                telemetry.SetStatisticsChannelNames(radio.CoverageName, radio.NumberOfTelemetryPacketsName, radio.NumberOfBadTelemetryPacketsName,
                    radio.TelemetryReceptionThroughputName, radio.AmountOfBadDataReceivedName, radio.ReceptionStatusName);
                telemetry.CreateDataSet(pcPrivate);

                new EventDecodeDataSet(SetupIdentifier, 64).CreateDataSet(pcPrivate);

                SendCache.SaveDataSetStoreToDirectory(root, packed);
            }

            using (Stream stream = System.IO.File.OpenRead(Path.Combine(packed, DataSetStoreOperations.PCPrivateDataSetName)))
                Cache.CopyDataSetIn(SetupIdentifier, stream);

            TelemetryDecodeCache.Persist(new TelemetryDecodeInformation(TelemetryKey, SetupIdentifier, "Car", 1234, DateTime.Now));
        }

        /// <summary>
        /// A frame: the sync bytes FF EF, the payload length, the payload and its CRC-16 (CCITT,
        /// seed FFFF), high byte first.
        /// </summary>
        public static byte[] Frame(byte[] payload, bool corruptChecksum = false)
        {
            ushort crc = 0xffff;
            foreach (byte b in payload)
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }

            if (corruptChecksum)
                crc ^= 0x5a5a;

            return new byte[] { 0xff, 0xef, (byte)payload.Length }.Concat(payload).Concat(new[] { (byte)(crc >> 8), (byte)crc }).ToArray();
        }

        /// <summary>
        /// A channel packet of table 0: packet header (type and table, the telemetry key big-endian,
        /// outing number 7), then the second (UNIX time), the offset 0 and the samples of that
        /// second in table order.
        /// </summary>
        public byte[] ChannelPacket(int unixSecond, short engineSpeed, float oilTemp)
        {
            var payload = new List<byte> { 0x00, (byte)(TelemetryKey >> 8), (byte)TelemetryKey, 7, 0 };
            payload.AddRange(BitConverter.GetBytes(unixSecond));
            payload.AddRange(new byte[] { 0, 0, 0 });
            payload.AddRange(BitConverter.GetBytes(engineSpeed));
            payload.AddRange(BitConverter.GetBytes(oilTemp));
            return payload.ToArray();
        }

        /// <summary>
        /// Two good channel frames with a frame between them whose checksum is wrong.
        /// </summary>
        public byte[] FramesWithOneCorrupt()
        {
            return Frame(ChannelPacket(1700000000, 3000, 81.5f))
                .Concat(Frame(ChannelPacket(1700000001, 9999, 99.0f), corruptChecksum: true))
                .Concat(Frame(ChannelPacket(1700000002, 4500, 82.25f)))
                .ToArray();
        }

        public static int FreePort(ProtocolType protocol)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, protocol == ProtocolType.Udp ? SocketType.Dgram : SocketType.Stream, protocol))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        public static void SendUdp(int port, byte[] data)
        {
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        /// <summary>
        /// Waits up to ten seconds for a condition.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;

                Thread.Sleep(20);
            }

            return true;
        }

        public void Dispose()
        {
            foreach (IDisposable disposable in Enumerable.Reverse(m_disposables))
                disposable.Dispose();

            try
            {
                Directory.Delete(m_folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Takes the values of one channel.
        /// </summary>
        public sealed class WatchClient : IWatchClient
        {
            private double m_value = double.NaN;

            public WatchClient(string channelName)
            {
                ChannelName = channelName;
            }

            public string ChannelName { get; }

            public double Value => Interlocked.CompareExchange(ref m_value, 0, 0);

            public void UpdateValue(double value) => Interlocked.Exchange(ref m_value, value);
        }

        private sealed class DeviceCategories : IDeviceCategoryCache
        {
            public string ObtainDefaultDeviceCategory(string metafileName) => string.Empty;

            public event EventHandler CacheUpdated { add { } remove { } }

            public void Add(string metafileName, string deviceCategory)
            {
            }
        }
    }
}
