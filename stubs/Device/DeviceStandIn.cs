// Part of the device stand-in (see Program.cs): the listeners and the device's UDP side.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DordaVio;
using DordaVio.CodeLoading;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets.Messages;
using Qualefen.Chp.Communication.Messages;
using Qualefen.Chp.Communication.OSMessages;
using OffloadHeader = Qualefen.Chp.Communication.Offload.Messages.MessageHeader;
using OffloadMessage = Qualefen.Chp.Communication.Offload.Messages.OffloadMessage;
using OffloadRead = Qualefen.Chp.Communication.Offload.Messages.ReadDataSetMessage;
using OffloadStore = Qualefen.Chp.Communication.Offload.Messages.StoreDataSetMessage;
using OffloadUnknown = Qualefen.Chp.Communication.Offload.Messages.UnknownResponseMessage;

namespace Stubs.Device
{
    /// <summary>
    /// One device on one loopback address. Dispose stops it.
    /// </summary>
    public sealed class DeviceStandIn : IDisposable
    {
        // The ports the project's code sends to (ChpDiscoverySocketHandler, VersionRetriever,
        // BackgroundOutingSocketHandler).
        private const int s_bigEndianDiscoveryPort = 50000;
        private const int s_littleEndianDiscoveryPort = 50001;
        private const int s_legacyDiscoveryPort = 13000;
        private const int s_versionPort = 49222;
        private const int s_backgroundOutingPort = 49242;
        private const uint s_backgroundOutingRequestId = 0x9_0001;
        private const uint s_backgroundOutingSummaryId = 0x9_0003;
        private const string s_systemTimeHigh = "System Time High";
        private const string s_systemTimeLow = "System Time Low";
        private const string s_codeFileMark = "SIFW";

        private readonly DeviceSettings m_settings;
        private readonly TextWriter m_log;
        private readonly object m_lock = new object();
        private readonly List<Action> m_closers = new List<Action>();
        private readonly DataSetStore m_dataSets = new DataSetStore();
        private readonly OutingStore m_outings;
        private readonly Dictionary<string, byte[]> m_receivedCodeFiles = new Dictionary<string, byte[]>();
        private readonly List<ProductVersionInfo> m_productVersions;
        private bool m_isDisposed;
        private string m_name;
        private Guid m_setupIdentifier;
        private TimeSpan m_clockOffset;
        private DateTime m_resetTime = DateTime.UtcNow;
        private IPEndPoint m_connection;
        private IPAddress m_pendingAddress;
        private DateTime m_connectionExpiry;
        private uint m_watchCookie, m_alternateWatchCookie, m_sample;
        private IList<string> m_watchChannels, m_alternateWatchChannels;
        private int m_summaryVersionSent = -1;
        private ProgramStatusResponseMessage m_programStatus = new ProgramStatusResponseMessage { Product = string.Empty, StageString = string.Empty, ErrorString = string.Empty };
        /// <summary>What a UDP handler leaves to its thread to do once its reply is sent.</summary>
        [ThreadStatic]
        private static Action s_afterReply;

        private DeviceStandIn(IPAddress address, DeviceSettings settings, TextWriter log)
        {
            m_settings = settings;
            m_log = log ?? TextWriter.Null;
            m_name = settings.Name;
            m_setupIdentifier = settings.SetupIdentifier;
            m_outings = new OutingStore(settings.OutingFolder, settings.SetupIdentifier);
            m_productVersions = ProductVersions();
            Address = address;
        }

        public static DeviceStandIn Start(IPAddress address)
        {
            return Start(address, new DeviceSettings(), null);
        }

        public static DeviceStandIn Start(IPAddress address, DeviceSettings settings, TextWriter log)
        {
            if (address == null || !IPAddress.IsLoopback(address))
            {
                throw new ArgumentException("The stand-in binds only a loopback address (127.0.0.x).", nameof(address));
            }
            var device = new DeviceStandIn(address, settings ?? new DeviceSettings(), log);
            device.Open();
            return device;
        }

        public IPAddress Address { get; private set; }

        public string Name
        {
            get { lock (m_lock) { return m_name; } }
        }

        /// <summary>The code files fetched after InitiateCodeLoad, by file name.</summary>
        public IDictionary<string, byte[]> ReceivedCodeFiles
        {
            get { lock (m_lock) { return new Dictionary<string, byte[]>(m_receivedCodeFiles); } }
        }

        private int DiscoveryPort
        {
            get { return m_settings.IsLittleEndian ? s_littleEndianDiscoveryPort : s_bigEndianDiscoveryPort; }
        }

        private DateTime DeviceNow
        {
            get { return DateTime.UtcNow + m_clockOffset; }
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_isDisposed = true;
            }
            Close();
        }

        /// <summary>
        /// Binds every port of the device on its address. The binds are exclusive: where another
        /// program (or another stand-in) holds one of these ports on the same address, Open fails
        /// (address in use) and closes what it bound, rather than share the port and have the other
        /// one answer in its place.
        /// </summary>
        private void Open()
        {
            try
            {
                OpenPorts();
            }
            catch (SocketException)
            {
                Close();
                throw;
            }
        }

        private void OpenPorts()
        {
            ListenUdp(DiscoveryPort, OnDiscoveryRequest);
            if (!m_settings.IsLittleEndian)
            {
                ListenUdp(s_legacyDiscoveryPort, OnDiscoveryRequest);
            }
            ListenUdp(m_settings.OSPort, OnUtilityMessage);
            ListenUdp(s_versionPort, OnUtilityMessage);
            ListenUdp(s_backgroundOutingPort, OnBackgroundOutingRequest);
            ListenTcp(m_settings.OSPort, ServeDataSets);
            ListenTcp(m_settings.OffloadPort, ServeOffload);
            Write("'{0}' #{1} listening on {2} (discovery {3}, OS {4}, offload {5})", m_name, m_settings.SerialNumber, Address, DiscoveryPort, m_settings.OSPort, m_settings.OffloadPort);
        }

        private void Close()
        {
            Action[] closers;
            lock (m_lock)
            {
                closers = m_closers.ToArray();
                m_closers.Clear();
            }
            foreach (var close in closers)
            {
                close();
            }
        }

        private void Write(string format, params object[] args)
        {
            lock (m_log)
            {
                m_log.WriteLine("[{0}] {1}", Address, string.Format(CultureInfo.InvariantCulture, format, args));
                m_log.Flush();
            }
        }

        #region Sockets

        private void ListenUdp(int port, Func<byte[], IPEndPoint, byte[]> handle)
        {
            // Mono binds UDP sockets with SO_REUSEADDR by default, which lets a second socket bind
            // the same address and port and take its datagrams.
            var client = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
            try
            {
                client.Client.Bind(new IPEndPoint(Address, port));
            }
            catch (SocketException)
            {
                client.Close();
                throw;
            }
            var isClosed = false;
            lock (m_lock)
            {
                m_closers.Add(() => { isClosed = true; client.Close(); });
            }
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] reply;
                    try
                    {
                        var request = client.Receive(ref from);
                        reply = handle(request, from);
                        if (reply != null)
                        {
                            client.Send(reply, reply.Length, from);
                        }
                        var afterReply = s_afterReply;
                        s_afterReply = null;
                        afterReply?.Invoke();
                    }
                    catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                    {
                        if (isClosed || ex is ObjectDisposedException)
                        {
                            return;
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is OverflowException)
                    {
                        Write("Ignored a malformed datagram from {0} on port {1} ({2})", from, port, ex.Message);
                    }
                }
            }) { IsBackground = true, Name = "Device UDP " + port }.Start();
        }

        private void ListenTcp(int port, Action<Stream> serve)
        {
            // No ReuseAddress: under Mono it also sets SO_REUSEPORT, which lets a second listener
            // take the same address and port (and half of its connections). Mono's default
            // (SO_REUSEADDR alone) already lets a stand-in started again at once listen while
            // closed connections wait out TIME_WAIT.
            var listener = new TcpListener(Address, port);
            listener.Start();
            lock (m_lock)
            {
                m_closers.Add(listener.Stop);
            }
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                        return;
                    }
                    Action close = client.Close;
                    lock (m_lock)
                    {
                        m_closers.Add(close);
                    }
                    new Thread(() =>
                    {
                        try
                        {
                            serve(client.GetStream());
                        }
                        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidDataException || ex is ArgumentException || ex is InvalidOperationException)
                        {
                        }
                        finally
                        {
                            lock (m_lock)
                            {
                                m_closers.Remove(close);
                            }
                            client.Close();
                        }
                    }) { IsBackground = true, Name = "Device TCP " + port }.Start();
                }
            }) { IsBackground = true, Name = "Device TCP listener " + port }.Start();
        }

        private ByteStreamReader Reader(byte[] data, int offset = 0)
        {
            return new ByteStreamReader(new MemoryStream(data, offset, data.Length - offset, false), m_settings.IsLittleEndian);
        }

        private byte[] Serialize(Action<ByteStreamWriter> serialize)
        {
            using (var stream = new MemoryStream())
            {
                serialize(new ByteStreamWriter(stream, m_settings.IsLittleEndian, true));
                return stream.ToArray();
            }
        }

        /// <summary>Reads exactly count bytes; null when the peer closed before the first byte.</summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    if (read == 0)
                    {
                        return null;
                    }
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }

        #endregion

        #region Discovery and keep-alive

        private byte[] OnDiscoveryRequest(byte[] data, IPEndPoint from)
        {
            var request = new DiscoveryRequestMessage();
            request.Deserialize(Reader(data));
            lock (m_lock)
            {
                var now = DateTime.UtcNow;
                if (m_connection != null && now > m_connectionExpiry)
                {
                    Write("Connection from {0} timed out", m_connection);
                    m_connection = null;
                }
                // A connection request holds the device for its sender until ConnectionTimeout
                // (milliseconds) passes without another; a holder's request renews it.
                if (request.Type != DiscoveryRequestMessageType.Discovery)
                {
                    var address = request.ResponseAddress == null || request.ResponseAddress.Equals(IPAddress.Any) || request.ResponseAddress.Equals(IPAddress.None) ? from.Address : request.ResponseAddress;
                    var client = new IPEndPoint(address, request.ResponsePort != 0 ? request.ResponsePort : from.Port);
                    if (m_connection == null || m_connection.Equals(client))
                    {
                        if (m_connection == null)
                        {
                            Write("Connected to {0}", client);
                        }
                        m_connection = client;
                        m_connectionExpiry = now.AddMilliseconds(request.ConnectionTimeout);
                    }
                }
                return Serialize(new DiscoveryResponseMessage(Records()).Serialize);
            }
        }

        private IEnumerable<IChpProtocolRecord> Records()
        {
            yield return new ChpProtocolInfoRecord
            {
                DeviceName = m_name,
                SerialNumber = m_settings.SerialNumber,
                ConnectedAddress = m_connection != null ? m_connection.Address : IPAddress.Any,
                ConnectedPort = m_connection != null ? m_connection.Port : 0,
                OSPort = m_settings.OSPort,
                KeepAlivePort = DiscoveryPort,
                SetupGuid = m_setupIdentifier,
                MetafileVersion = m_settings.MetafileVersion,
                MetafileName = m_settings.MetafileName,
            };
            yield return new ChpProtocolVersionInfoRecord
            {
                OSVersion = m_settings.OSVersion,
                BootVersion = m_settings.BootVersion,
                ApplicationVersion = m_settings.ApplicationVersion,
            };
            if (m_settings.Variant != null)
            {
                yield return new ChpProtocolVariantInfoRecord { Variant = m_settings.Variant };
            }
            yield return new ExtendedDeviceInfoRecord
            {
                DeviceType = m_settings.DeviceType,
                Fields = EditableDeviceProperties.All,
                Functionality = DeviceFunctionalities.None,
            };
        }

        #endregion

        #region OS utility messages

        private byte[] Acknowledge(UtilityMessageId operation, OSError error)
        {
            return Serialize(new AcknowledgementMessage { RequestedOperation = operation, ErrorCode = error }.Serialize);
        }

        private byte[] OnUtilityMessage(byte[] data, IPEndPoint from)
        {
            var reader = Reader(data);
            var id = UtilityMessageFactory.GetId(reader);
            reader.Stream.Position = 0;
            if (id == UtilityMessageId.InitiateCodeLoad)
            {
                return Acknowledge(id, StartCodeLoad(new InitiateCodeLoadRq(reader)));
            }
            var message = UtilityMessageFactory.Deserialize(reader);
            lock (m_lock)
            {
                switch (message)
                {
                    case GetTimeMessage _:
                        return Serialize(new GetTimeResponseMessage { Time = DeviceNow }.Serialize);
                    case SetTimeMessage setTime:
                        m_clockOffset = setTime.Time - DateTime.UtcNow;
                        Write("Clock set to {0:u}", setTime.Time);
                        return Acknowledge(id, OSError.None);
                    case GetResetTimeMessage _:
                        return Serialize(new GetResetTimeResponseMessage { Time = m_resetTime + m_clockOffset }.Serialize);
                    case ResetRequestMessage _:
                        // A new address is taken at the reset, as the device keeps its settings until then: it comes
                        // back there, once this acknowledgement is sent (a fixed delay could close the port first).
                        var pendingAddress = m_pendingAddress;
                        m_pendingAddress = null;
                        if (pendingAddress != null)
                        {
                            s_afterReply = () => MoveTo(pendingAddress);
                        }
                        else
                        {
                            Reset();
                        }
                        return Acknowledge(id, OSError.None);
                    case ProgramStatusRequestMessage _:
                        return m_programStatus != null ? Serialize(m_programStatus.Serialize)
                            : Serialize(new AcknowledgementMessageWithString { RequestedOperation = id, ErrorCode = OSError.NoDataAvailable, ErrorString = string.Empty }.Serialize);
                    case RenameMessage rename:
                        if (string.IsNullOrWhiteSpace(rename.Name) || rename.Name.Length > 31 || rename.Name.Any(c => c < ' ' || c > '~'))
                        {
                            return Acknowledge(id, OSError.InvalidArgument);
                        }
                        Write("Renamed from '{0}' to '{1}'", m_name, rename.Name);
                        m_name = rename.Name;
                        return Acknowledge(id, OSError.None);
                    case ChangeIPMessage changeIP:
                        // Only loopback: the stand-in never takes an address of the machine's network.
                        if (changeIP.Address == null || !IPAddress.IsLoopback(changeIP.Address))
                        {
                            return Acknowledge(id, OSError.AddressNotAvailable);
                        }
                        m_pendingAddress = changeIP.Address;
                        return Acknowledge(id, OSError.None);
                    case AssociateMessage associate:
                        Write("Associated with '{0}' #{1}", associate.ChpDeviceName, associate.ChpSerialNumber);
                        return Acknowledge(id, OSError.None);
                    case SetupAlternateWatchListRequestMessage setup:
                        return SetUpWatchList(id, setup.Channels, setup.Cookie, true);
                    case SetupWatchListRequestMessage setup:
                        return SetUpWatchList(id, setup.Channels, setup.Cookie, false);
                    case AlternateWatchRequestMessage _:
                        return m_alternateWatchChannels == null ? Acknowledge(id, OSError.NoDataAvailable)
                            : Serialize(new AlternateWatchDataResponseMessage { Cookie = m_alternateWatchCookie, Data = WatchData(m_alternateWatchChannels) }.Serialize);
                    case WatchRequestMessage _:
                        return m_watchChannels == null ? Acknowledge(id, OSError.NoDataAvailable)
                            : Serialize(new WatchDataResponseMessage { Cookie = m_watchCookie, Data = WatchData(m_watchChannels) }.Serialize);
                    case GetVersionRequestMessage _:
                        return Serialize(new GetVersionResponseMessage { Data = m_productVersions.ToArray() }.Serialize);
                    case null when id == UtilityMessageId.StopRateTasksRequest || id == UtilityMessageId.SetupSendRequest:
                        return Acknowledge(id, OSError.None);
                    default:
                        return Acknowledge(id, OSError.OperationUnsupported);
                }
            }
        }

        private void Reset()
        {
            Write("Reset");
            // The device restarts into the setup it holds: that of the last setup stored, if any.
            var setupGuid = m_dataSets.Find(m_settings.SetupGuidDataSet);
            if (setupGuid != null && setupGuid.Length == 16)
            {
                m_setupIdentifier = new Guid(setupGuid);
                Write("Setup {0}", m_setupIdentifier);
            }
            m_resetTime = DateTime.UtcNow;
            m_connection = null;
            m_watchChannels = m_alternateWatchChannels = null;
        }

        private void MoveTo(IPAddress address)
        {
            lock (m_lock)
            {
                if (m_isDisposed)
                {
                    return;
                }
            }
            Write("Changing address to {0}", address);
            Close();
            lock (m_lock)
            {
                Address = address;
                Reset();
            }
            Open();
        }

        private byte[] SetUpWatchList(UtilityMessageId id, IList<string> channels, uint cookie, bool isAlternate)
        {
            if (channels.Any(string.IsNullOrEmpty))
            {
                return Acknowledge(id, OSError.InvalidChannelId);
            }
            if (isAlternate)
            {
                m_alternateWatchChannels = channels.ToList();
                m_alternateWatchCookie = cookie;
            }
            else
            {
                m_watchChannels = channels.ToList();
                m_watchCookie = cookie;
            }
            return Acknowledge(id, OSError.None);
        }

        /// <summary>
        /// One 4-byte slot per channel in the device's byte order: the clock for the system time
        /// channels (seconds, then the fraction of a second as a 32-bit fraction), and for the others
        /// a value that changes with every request, the same in each byte so that any width reads it.
        /// </summary>
        private byte[] WatchData(IList<string> channels)
        {
            var sinceEpoch = DeviceNow - Time.UnixEpoch;
            var seconds = (uint)Math.Floor(sinceEpoch.TotalSeconds);
            var fraction = (uint)((sinceEpoch.TotalSeconds - seconds) * uint.MaxValue);
            m_sample++;
            return Serialize(writer =>
            {
                for (var i = 0; i < channels.Count; i++)
                {
                    var value = channels[i] == s_systemTimeHigh ? seconds
                        : channels[i] == s_systemTimeLow ? fraction
                        : (uint)((m_sample + i) & 0xFF) * 0x01010101u;
                    writer.Write(value);
                }
            });
        }

        /// <summary>The versions the device starts with; a code load then sets its product's version from the code.</summary>
        private List<ProductVersionInfo> ProductVersions()
        {
            return m_settings.ProductVersions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(':'))
                .Select(pair => new ProductVersionInfo { ProductNumber = ParseNumber(pair[0]), VersionNumber = ParseNumber(pair[1]) })
                .ToList();
        }

        private static uint ParseNumber(string text)
        {
            text = text.Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : uint.Parse(text, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Code load

        private OSError StartCodeLoad(InitiateCodeLoadRq request)
        {
            lock (m_lock)
            {
                if (m_programStatus != null && m_programStatus.State == ProgrammingState.Active)
                {
                    return OSError.Busy;
                }
                if (request.FileLength == 0 || string.IsNullOrEmpty(request.Filename))
                {
                    return OSError.InvalidArgument;
                }
                if (m_settings.Sections != null && !m_settings.Sections.Split(',').Contains(request.SectionName))
                {
                    return OSError.NoEntity;
                }
                m_programStatus = Status(request.SectionName, ProgrammingState.Active, 0, "Requesting", OSError.None, string.Empty);
            }
            Write("Code load of '{0}' ({1} bytes) for section '{2}' from {3}:{4}", request.Filename, request.FileLength, request.SectionName, request.IpAddress, request.IpPort);
            new Thread(() => FetchCodeFile(request)) { IsBackground = true, Name = "Device code load" }.Start();
            return OSError.None;
        }

        private static ProgramStatusResponseMessage Status(string product, ProgrammingState state, uint percent, string stage, OSError result, string error)
        {
            return new ProgramStatusResponseMessage { Product = product, State = state, PercentCompleted = percent, StageString = stage, Result = result, ErrorString = error };
        }

        private void FetchCodeFile(InitiateCodeLoadRq request)
        {
            byte[] file = null;
            string error;
            try
            {
                file = TftpRead(new IPEndPoint(request.IpAddress, request.IpPort), request.Filename, received =>
                {
                    lock (m_lock)
                    {
                        m_programStatus.PercentCompleted = (uint)Math.Min(100, received * 100 / request.FileLength);
                        m_programStatus.StageString = "Receiving";
                    }
                });
                using (var md5 = MD5.Create())
                {
                    error = file.Length != request.FileLength ? string.Format(CultureInfo.InvariantCulture, "Received {0} bytes, expected {1}", file.Length, request.FileLength)
                        : !md5.ComputeHash(file).SequenceEqual(request.Digest) ? "The file does not match its digest"
                        : null;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is InvalidDataException)
            {
                error = ex.Message;
            }
            lock (m_lock)
            {
                var result = OSError.IO;
                if (error == null)
                {
                    m_receivedCodeFiles[request.Filename] = file;
                    var programmed = CodeFileVersion(file);
                    if (programmed != null)
                    {
                        // As a device does once programmed: it restarts into the new code, which
                        // gives the version it reports, with no programming left to report until
                        // the next code load.
                        m_productVersions.RemoveAll(version => version.ProductNumber == programmed.ProductNumber);
                        m_productVersions.Add(programmed);
                        m_programStatus = null;
                        Reset();
                    }
                    else
                    {
                        error = "The file is not code for this device";
                        result = OSError.NoExecute;
                    }
                }
                if (error != null)
                {
                    m_programStatus = Status(request.SectionName, ProgrammingState.Idle, m_programStatus.PercentCompleted, "Failed", result, error);
                }
            }
            Write(error == null ? "Received '{0}' ({1} bytes) for section '{2}'" : "Code load of '{0}' failed: {3}", request.Filename, file != null ? file.Length : 0, request.SectionName, error);
        }

        /// <summary>
        /// The product and version that a code file in the stand-in's layout (see Program.cs)
        /// programs; null for any other file.
        /// </summary>
        private static ProductVersionInfo CodeFileVersion(byte[] file)
        {
            if (file.Length < 12 || Encoding.ASCII.GetString(file, 0, 4) != s_codeFileMark)
            {
                return null;
            }
            var reader = new ByteStreamReader(new MemoryStream(file, 4, 8, false), false);
            return new ProductVersionInfo { ProductNumber = reader.Read<uint>(), VersionNumber = reader.Read<uint>() };
        }

        /// <summary>
        /// Reads a file from a TFTP server (RFC 1350, with the block size option of RFC 2348), as the
        /// device does after InitiateCodeLoad.
        /// </summary>
        private byte[] TftpRead(IPEndPoint server, string fileName, Action<long> progress)
        {
            const ushort readRequest = 1, data = 3, ack = 4, optionAck = 6;
            using (var udp = new UdpClient(new IPEndPoint(Address, 0)))
            using (var file = new MemoryStream())
            {
                udp.Client.ReceiveTimeout = 1000;
                var blockSize = 512;
                ushort lastBlock = 0;
                var packet = Tftp(w =>
                {
                    w.Write(readRequest);
                    w.WriteNullTerminatedAsciiString(fileName);
                    w.WriteNullTerminatedAsciiString("octet");
                    w.WriteNullTerminatedAsciiString("blksize");
                    w.WriteNullTerminatedAsciiString("1024");
                });
                for (var retries = 0; ;)
                {
                    udp.Send(packet, packet.Length, server);
                    byte[] received;
                    try
                    {
                        received = udp.Receive(ref server);
                        retries = 0;
                    }
                    catch (SocketException)
                    {
                        if (++retries > 10)
                        {
                            throw new IOException("The TFTP server did not answer");
                        }
                        continue;
                    }
                    var reader = new ByteStreamReader(new MemoryStream(received), false);
                    switch (reader.Read<ushort>())
                    {
                        case optionAck:
                            while (reader.Stream.Position < reader.Stream.Length)
                            {
                                var option = reader.ReadNullTerminatedAsciiString();
                                var value = reader.ReadNullTerminatedAsciiString();
                                if (option == "blksize")
                                {
                                    blockSize = int.Parse(value, CultureInfo.InvariantCulture);
                                }
                            }
                            packet = Tftp(w => { w.Write(ack); w.Write((ushort)0); });
                            break;
                        case data:
                            var block = reader.Read<ushort>();
                            if (block == (ushort)(lastBlock + 1))
                            {
                                file.Write(received, 4, received.Length - 4);
                                lastBlock = block;
                                progress(file.Length);
                                if (received.Length - 4 < blockSize)
                                {
                                    udp.Send(Tftp(w => { w.Write(ack); w.Write(block); }), 4, server);
                                    return file.ToArray();
                                }
                            }
                            packet = Tftp(w => { w.Write(ack); w.Write(lastBlock); });
                            break;
                        default:
                            throw new InvalidDataException("Unexpected TFTP packet");
                    }
                }
            }
        }

        private static byte[] Tftp(Action<ByteStreamWriter> write)
        {
            using (var stream = new MemoryStream())
            {
                write(new ByteStreamWriter(stream, false, true));
                return stream.ToArray();
            }
        }

        #endregion

        #region Data sets (TCP on the OS port)

        private void ServeDataSets(Stream stream)
        {
            while (true)
            {
                var header = ReadExactly(stream, DataSetMessage.HeaderLengthBytes);
                if (header == null)
                {
                    return;
                }
                var body = ReadExactly(stream, checked((int)DataSetMessage.GetBodyLengthBytes(header, m_settings.IsLittleEndian))) ?? new byte[0];
                var message = DataSetMessageFactory.FromStream(Reader(header.Concat(body).ToArray()));
                DataSetMessage reply;
                lock (m_lock)
                {
                    reply = m_dataSets.Handle(message);
                }
                if (reply != null)
                {
                    Write("Data set: {0} -> {1}", message.Description, reply.Description);
                    var bytes = Serialize(reply.Serialize);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        #endregion

        #region Offload (TCP) and background outing summary (UDP)

        private void ServeOffload(Stream stream)
        {
            while (true)
            {
                var headerBytes = ReadExactly(stream, OffloadHeader.HeaderLength);
                if (headerBytes == null)
                {
                    return;
                }
                var header = new OffloadHeader();
                header.Deserialize(Reader(headerBytes));
                if (header.OverallMessageLength < OffloadHeader.HeaderLength || header.OverallMessageLength > int.MaxValue)
                {
                    throw new InvalidDataException("Bad offload message length");
                }
                var body = ReadExactly(stream, (int)header.OverallMessageLength - OffloadHeader.HeaderLength) ?? new byte[0];
                OffloadMessage reply;
                lock (m_lock)
                {
                    switch (header.Command)
                    {
                        case OffloadRead.CommandToken:
                            var read = new OffloadRead();
                            read.Deserialize(header, Reader(body));
                            reply = m_outings.Read(read.FullPath);
                            break;
                        case OffloadStore.CommandToken:
                            var store = new OffloadStore();
                            store.Deserialize(header, Reader(body));
                            reply = m_outings.Store(store.FullPath, store.GetDataSetData());
                            Write("Stored file '{0}'", store.FullPath);
                            break;
                        default:
                            reply = new OffloadUnknown();
                            break;
                    }
                }
                var bytes = Serialize(reply.Serialize);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Answers a background outing request with the outing list: start, duration and number
        /// (with the deleted flag) of each outing.
        /// </summary>
        private byte[] OnBackgroundOutingRequest(byte[] data, IPEndPoint from)
        {
            if (Reader(data).Read<uint>() != s_backgroundOutingRequestId)
            {
                return null;
            }
            lock (m_lock)
            {
                var outings = m_outings.Outings().ToList();
                var changed = m_outings.Version != m_summaryVersionSent;
                m_summaryVersionSent = m_outings.Version;
                return Serialize(writer =>
                {
                    writer.Write(s_backgroundOutingSummaryId);
                    writer.Write(changed ? 1u : 0u);
                    writer.Write((uint)outings.Count);
                    foreach (var outing in outings)
                    {
                        writer.Write((uint)(outing.Start - Time.UnixEpoch).TotalSeconds);
                        writer.Write((uint)outing.Duration);
                        writer.Write((uint)outing.Number | (outing.IsDeleted ? 0x8000_0000u : 0u));
                    }
                });
            }
        }

        #endregion
    }
}
