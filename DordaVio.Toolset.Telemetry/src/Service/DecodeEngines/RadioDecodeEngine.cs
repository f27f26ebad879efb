/*
 * Turns a raw radio byte stream into telemetry packets, attaches them to shared outings and keeps
 * one status value that combines decode state and connection state. ProcessStreamData runs each
 * buffer through a resumable sync/length/body/checksum parser and forwards a copy to any attached
 * server connections. Each packet that passes its checksum goes to ProcessPacket, which calls
 * UpdateOuting before dispatching on the packet type. UpdateOuting creates or reuses a
 * TelemetryOuting when the stream key or outing number changes, and takes in decode information
 * that TelemetryDecodeCache callbacks deliver from other threads; that information then loads
 * setup data from the PC Private cache. Status is one int: the decode state sits in the high half
 * and the connection state in the low half, and every change is pushed to the statistics and
 * telemetry outings and to registered callbacks.
 */
namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using DordaVio;
    using DordaVio.Diagnostics;
    using DordaVio.Toolset.DataSets;
    using DordaVio.Toolset.Offload;
    using DordaVio.Toolset.PropertyDatabases;
    using DordaVio.Toolset.Telemetry.Properties;

    /// <summary>
    /// Defines a base class representing a Radio-interfaced <see cref="DecodeEngine"/>
    /// </summary>
    public abstract class RadioDecodeEngine : DecodeEngine, ITelemetryConnectionCallback
    {
        /// <summary>
        /// Minimum gap before the outing number that preceded the current one may start an outing
        /// again; CreateOuting sets m_earliestNextOuting this far ahead and UpdateOuting checks it.
        /// </summary>
        private static readonly TimeSpan s_minTimeBetweenNewOutings = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Checksum over the packet body only, not the sync, length or checksum bytes;
        /// DoProcessStreamData seeds it with 0xffff and compares it with the two received bytes,
        /// high byte first.
        /// </summary>
        private static readonly CRC16 s_crc = new CRC16(0x1021);

        /// <summary>
        /// Int values for m_isPendingDisposal, because Interlocked works on int and not on bool.
        /// </summary>
        private const int s_true = 1;
        private const int s_false = 0;
        /// <summary>
        /// Frame layout on the wire: these two sync bytes, one length byte, a body of that many
        /// bytes, then two checksum bytes with the high byte first.
        /// </summary>
        private const byte s_firstSyncByte = 0xff;
        private const byte s_secondSyncByte = 0xef;

        private readonly TelemetryService m_telemetryService;
        /// <summary>
        /// Index 0 is the decode-status field built by CreateBitFields and index 1 is the
        /// connection-status field passed in. The array is shared with the statistics and telemetry
        /// outings so they can render m_status.
        /// </summary>
        private readonly BitField[] m_receptionStatusBitFields;
        private IWatchService m_statisticsOutingAsWatchService;
        /// <summary>
        /// m_setupIdentifierLock guards m_setupIdentifier, m_statusLock guards writes to m_status,
        /// m_telemetryDecodeInfoLock guards the decode-information handoff, and
        /// m_telemetryOutingLock guards both outing fields, m_earliestNextOuting and the flip-back
        /// check.
        /// </summary>
        private readonly Object m_setupIdentifierLock = new Object();
        private readonly object m_statusLock = new object();
        private readonly object m_telemetryDecodeInfoLock = new object();
        /// <summary>
        /// Server connections that receive a raw copy of every stream buffer. AddDataConnection
        /// adds them, and the disconnect callback or Dispose removes them, always under
        /// m_serverConnectionsLock.
        /// </summary>
        private readonly List<TelemetryServerConnection> m_serverConnections = new List<TelemetryServerConnection>();
        private readonly object m_serverConnectionsLock = new object();
        private readonly IChannelDatabase m_channelDatabase;
        private readonly OffloadOptions m_offloadOptions;
        private readonly TelemetryOptions m_telemetryOptions;
        /// <summary>
        /// Read and written only through Interlocked, so readers on other threads see the latest
        /// value.
        /// </summary>
        private int m_serialNumber;
        /// <summary>
        /// Starts at DateTime.MinValue so the first outing is never held back by the flip-back
        /// guard.
        /// </summary>
        private DateTime m_earliestNextOuting = DateTime.MinValue;
        private LoggingStatus m_loggingStatus;
        private string m_loggingFileName;
        private readonly object m_telemetryOutingLock = new object();
        private IWatchService m_telemetryOutingAsWatchService;
        private ITelltaleService m_telemetryOutingAsTelltaleService;
        private StatisticsOuting m_statisticsOuting;
        /// <summary>
        /// True while a connection error is being shown. While it is set, decode status changes do
        /// not overwrite the connection status message or the engine state.
        /// </summary>
        private bool m_haveConnectionError;
        private DeviceOffloadProperties m_offloadProperties;
        private DeviceInformation m_deviceInfo;
        /// <summary>
        /// Combined status. Bits 16 and up hold a DecodeStatus value and the low 16 bits hold the
        /// connection status from SetConnectionStatusValue; for example, DecodingData (0x40000)
        /// with connection status 3 gives 0x40003.
        /// </summary>
        private int m_status;
        /// <summary>
        /// Once OverrideDecodeStatusAsDecodingData sets this, UpdateDecodeStatus ignores every
        /// request; nothing in this class clears it.
        /// </summary>
        private bool m_disableDecodeStatusUpdates;
        /// <summary>
        /// Decode-information handoff. SetDecodeInformation or a key-list change stores the info
        /// here and sets m_haveNewTelemetryDecodeInfo under lock, and PollForDecodeInformation
        /// takes it exactly once. m_telemetryKeyBeingRequested is the key last asked for, while
        /// m_telemetryKey is the key currently in use.
        /// </summary>
        private TelemetryDecodeInformation m_telemetryDecodeInfo;
        private bool m_haveNewTelemetryDecodeInfo;
        private ushort m_telemetryKeyBeingRequested;
        private ushort m_telemetryKey;
        /// <summary>
        /// Selects the decode half of m_status. ANDing the int with this uint widens it to long,
        /// which is then cast back.
        /// </summary>
        private const uint s_decodeStatusBitMask = 0xffff0000;
        private TelemetryChannelsDataSet m_telemetryChannelsDataset;
        /// <summary>
        /// Stays Guid.Empty until ProcessDecodeInformation adopts the setup identifier carried by
        /// decode information.
        /// </summary>
        private Guid m_setupIdentifier = Guid.Empty;
        private readonly byte[] m_retryDataBuffer = new byte[17000]; // max packet length = 256+5 so worst case (254 unused, 255 used), 254+5 * 16384/255 = 16647 (plus slack)
        private const string s_source = "RadioDecodeEngine";
        private TelemetryOuting m_telemetryOuting;

        /// <summary>
        /// Validates the dependencies, builds the reception-status bit fields and creates the
        /// statistics outing, which lives until Dispose. It then sets the initial decode status and
        /// subscribes to the PC Private cache and the decode cache; Dispose undoes both
        /// subscriptions in the reverse order.
        /// </summary>
        protected RadioDecodeEngine(
            Source source,
            PCPrivateDataSetCache pcPrivateDataSetCache,
            BitField connectionStatusBitField,
            IChannelDatabase channelDatabase,
            OffloadOptions offloadOptions,
            TelemetryOptions telemetryOptions,
            TelemetryService telemetryService) : base(source, pcPrivateDataSetCache)
        {
            if (telemetryService == null)
            {
                throw new ArgumentNullException("telemetryService");
            }
            if (pcPrivateDataSetCache == null)
            {
                throw new ArgumentNullException("pcPrivateDataSetCache");
            }
            if (connectionStatusBitField == null)
            {
                throw new ArgumentNullException("connectionStatusBitField");
            }
            if (channelDatabase == null)
            {
                throw new ArgumentNullException("channelDatabase");
            }
            if (offloadOptions == null)
            {
                throw new ArgumentNullException("offloadOptions");
            }
            m_channelDatabase = channelDatabase;
            m_offloadOptions = offloadOptions;
            m_telemetryOptions = telemetryOptions;
            m_telemetryService = telemetryService;
            // Must run before the statistics outing is built, because the outing takes these bit
            // fields.
            m_receptionStatusBitFields = CreateBitFields(connectionStatusBitField);
            var statisticsOutingFixedParameters = new StatisticsOutingFixedParameters()
            {
                ChannelDatabase = m_channelDatabase,
                ReceptionStatusBitFields = m_receptionStatusBitFields
            };
            m_statisticsOuting = new StatisticsOuting(statisticsOutingFixedParameters, IsEnabled, m_statisticsOuting_ServicesChanged);
            m_statisticsOutingAsWatchService = m_statisticsOuting;
            UpdateDecodeStatus(IsEnabled ? DecodeStatus.AwaitingData : DecodeStatus.Disabled);
            // An initial zero-traffic sample makes the starting status visible before any data
            // arrives.
            m_statisticsOuting.AddStatisticsData(0, 0, 0, 0, m_status);
            PCPrivateDataSetCache.SubscribeDataSetCopiedIn(PCPrivateDataSetCache_DataSetCopiedIn);
            TelemetryDecodeCache.AddClient(TelemetryDecodeCache_TelemetryDecodeKeysChanged);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the first disposing call does cleanup; the IsDisposed check skips repeats, and
            // the base class always runs.
            if (disposing && !IsDisposed)
            {
                // Set first, so threads checking IsPendingDisposal see that teardown has begun
                // before the cache subscriptions, outings and connections are released.
                Interlocked.Exchange(ref m_isPendingDisposal, s_true);
                TelemetryDecodeCache.RemoveClient(TelemetryDecodeCache_TelemetryDecodeKeysChanged);
                PCPrivateDataSetCache.UnsubscribeDataSetCopiedIn(PCPrivateDataSetCache_DataSetCopiedIn);
                UnHookTelemetryOuting();
                UnHookStatisticsOuting();
                // Each connection is unsubscribed before it is disposed, and the list is emptied
                // while the lock is still held.
                lock (m_serverConnectionsLock)
                {
                    foreach (var connection in m_serverConnections)
                    {
                        connection.Unsubscribe(this);
                        connection.Dispose();
                    }
                    m_serverConnections.Clear();
                }
            }
            base.Dispose(disposing);
        }

        private int m_isPendingDisposal = s_false;

        public bool IsPendingDisposal
        {
            get
            {
                // Compare-exchanging 1 with 1 never changes the field; it serves as an atomic read
                // of the current value.
                return Interlocked.CompareExchange(ref m_isPendingDisposal, s_true, s_true) == s_true;
            }
        }

        public abstract bool IsRemoteCompatible
        {
            get;
        }

        public bool IsDecodingData
        {
            get
            {
                return GetDecodeStatus() == DecodeStatus.DecodingData;
            }
        }

        /// <summary>
        /// The decode field's mask 0xf0000 covers DecodeStatus values 0x10000 to 0xa0000. Disabled
        /// (0) matches no entry and falls to Default. The entry values must match the DecodeStatus
        /// enum, so adding a status needs an entry here too.
        /// </summary>
        private static BitField[] CreateBitFields(BitField connectionStatusBitField)
        {
            var result = new List<BitField>();
            var decodeStatusBitField = new BitField()
            {
                Name = Resources.DecodeStatus,
                Abbr = Resources.DecodeStatus,
                Mask = 0xf0000,
                Default = new BitFieldEntry(Resources.DecodeDisabled, System.Drawing.Color.LightGray)
            };
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.AwaitingData, Color = System.Drawing.Color.Gold, Value = 0x10000 });
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.ReceivingData, Color = System.Drawing.Color.Goldenrod, Value = 0x20000 });
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.HaveTelemetryKey, Color = System.Drawing.Color.GreenYellow, Value = 0x30000 });
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.DecodingData, Color = System.Drawing.Color.LimeGreen, Value = 0x40000 });
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.TimedOut, Color = System.Drawing.Color.Orange, Value = 0x50000 });
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.TelemetryKeyNotFound, Color = System.Drawing.Color.Red, Value = 0x60000 });
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.DecodeNotValid, Color = System.Drawing.Color.Red, Value = 0x70000 });
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.SetupNotUnderstood, Color = System.Drawing.Color.Red, Value = 0x80000 });
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.SetupDetailsNotUnderstood, Color = System.Drawing.Color.Red, Value = 0x90000 });
            decodeStatusBitField.Entries.Add(new BitFieldEntry() { Text = Resources.DecodeFormatNotUnderstood, Color = System.Drawing.Color.Red, Value = 0xa0000 });
            result.Add(decodeStatusBitField);
            result.Add(connectionStatusBitField);
            return result.ToArray();
        }

        /// <summary>
        /// A refresh resets the decode half to AwaitingData or Disabled, whatever it held before,
        /// unless updates are frozen.
        /// </summary>
        protected override void OnRefresh()
        {
            UpdateDecodeStatus();
        }

        protected override void OnIsEnabledChanged(EventArgs e)
        {
            base.OnIsEnabledChanged(e);
            UpdateDecodeStatus();
        }

        /// <summary>
        /// Besides resetting the decode half, tells the telemetry outing to re-evaluate its logging
        /// mode, passes the enabled flag to the statistics outing and notifies callbacks. The
        /// outing references are copied under the lock and used outside it, so calls into the
        /// outings never hold it.
        /// </summary>
        private void UpdateDecodeStatus()
        {
            var isEnabled = IsEnabled;
            UpdateDecodeStatus(isEnabled ? DecodeStatus.AwaitingData : DecodeStatus.Disabled);
            StatisticsOuting statisticsOuting;
            TelemetryOuting telemetryOuting;
            lock (m_telemetryOutingLock)
            {
                statisticsOuting = m_statisticsOuting;
                telemetryOuting = m_telemetryOuting;
            }
            if (telemetryOuting != null)
            {
                telemetryOuting.UpdateLoggingMode();
            }
            if (statisticsOuting != null)
            {
                statisticsOuting.IsEnabled = isEnabled;
            }
            foreach (var callback in GetCallbacks<IRadioDecodeEngineCallback>())
            {
                callback.OnConnectedDeviceChanged(this);
            }
        }

        public int SerialNumber
        {
            get
            {
                // Compare-exchanging 0 with 0 leaves the value as it is and returns it atomically.
                return Interlocked.CompareExchange(ref m_serialNumber, 0, 0);
            }
            protected set
            {
                // Exchange returns the old value, so the outing is updated only on a real change;
                // setting 0x1234 twice pushes it once.
                if (Interlocked.Exchange(ref m_serialNumber, value) != value)
                {
                    TelemetryOuting telemetryOuting;
                    lock (m_telemetryOutingLock)
                    {
                        telemetryOuting = m_telemetryOuting;
                    }
                    if (telemetryOuting != null)
                    {
                        telemetryOuting.UpdateSerialNumber(value);
                    }
                }
            }
        }

        private string m_setupName = string.Empty;

        public string SetupName
        {
            get
            {
                // These string fields are replaced whole with Interlocked.Exchange when setup
                // information is processed. CompareExchange with null and null reads the current
                // reference atomically without changing it.
                return Interlocked.CompareExchange(ref m_setupName, null, null);
            }
        }

        private string m_deviceName = string.Empty;


        public string DeviceName
        {
            get
            {
                return Interlocked.CompareExchange(ref m_deviceName, null, null);
            }
        }

        private string m_variant = string.Empty;

        public string Variant
        {
            get
            {
                return Interlocked.CompareExchange(ref m_variant, null, null);
            }
        }

        private string m_setupTime = string.Empty;

        public string SetupTime
        {
            get
            {
                return Interlocked.CompareExchange(ref m_setupTime, null, null);
            }
        }

        /// <summary>
        /// The statistics channel names start from resource defaults.
        /// ProcessTelemetryChannelsDataSet replaces them from a matching telemetry channels data
        /// set and then raises OnStatisticsChannelNamesChanged.
        /// </summary>
        private string m_coverageName = Resources.DefaultTelemetryCoverageName;

        public string CoverageName
        {
            get
            {
                return Interlocked.CompareExchange(ref m_coverageName, null, null);
            }
        }

        private string m_numberOfTelemetryPacketsName = Resources.DefaultNumberOfTelemetryPacketsName;

        public string NumberOfTelemetryPacketsName
        {
            get
            {
                return Interlocked.CompareExchange(ref m_numberOfTelemetryPacketsName, null, null);
            }
        }

        private string m_numberOfBadTelemetryPacketsName = Resources.DefaultNumberOfBadTelemetryPacketsName;

        public string NumberOfBadTelemetryPacketsName
        {
            get
            {
                return Interlocked.CompareExchange(ref m_numberOfBadTelemetryPacketsName, null, null);
            }
        }

        private string m_telemetryReceptionThroughputName = Resources.DefaultTelemetryReceptionThroughputName;

        public string TelemetryReceptionThroughputName
        {
            get
            {
                return Interlocked.CompareExchange(ref m_telemetryReceptionThroughputName, null, null);
            }
        }

        private string m_amountOfBadDataReceivedName = Resources.DefaultAmountOfBadDataReceivedName;

        public string AmountOfBadDataReceivedName
        {
            get
            {
                return Interlocked.CompareExchange(ref m_amountOfBadDataReceivedName, null, null);
            }
        }

        private string m_receptionStatusName = Resources.DefaultTelemetryReceptionStatusName;

        public string ReceptionStatusName
        {
            get
            {
                return Interlocked.CompareExchange(ref m_receptionStatusName, null, null);
            }
        }

        public IEnumerable<BitField> ReceptionStatusBitFields
        {
            get
            {
                return m_receptionStatusBitFields;
            }
        }

        public LoggingStatus LoggingStatus
        {
            get
            {
                return m_loggingStatus;
            }
        }

        /// <summary>
        /// Passed to the telemetry outing in CreateOuting; stores the status the outing reports and
        /// tells callbacks.
        /// </summary>
        private void outing_LoggingStatusChanged(LoggingStatus status)
        {
            m_loggingStatus = status;
            OnLoggingInformationChanged();
        }

        public string LoggingFileName
        {
            get
            {
                return Interlocked.CompareExchange(ref m_loggingFileName, null, null);
            }
        }

        /// <summary>
        /// Passed to the outing in CreateOuting; swaps in the reported file name atomically before
        /// notifying callbacks.
        /// </summary>
        private void outing_LoggingFileNameChanged(string fileName)
        {
            Interlocked.Exchange(ref m_loggingFileName, fileName);
            OnLoggingInformationChanged();
        }

        private void OnLoggingInformationChanged()
        {
            foreach (var callback in GetCallbacks<IRadioDecodeEngineCallback>())
            {
                callback.OnLoggingInformationChanged(this);
            }
        }

        /// <summary>
        /// Forwards to whichever outing is hooked at the moment of the call; does nothing when none
        /// is hooked.
        /// </summary>
        public void UpdateLoggedDataFile()
        {
            TelemetryOuting telemetryOuting;
            lock (m_telemetryOutingLock)
            {
                telemetryOuting = m_telemetryOuting;
            }
            if (telemetryOuting != null)
            {
                telemetryOuting.UpdateLoggedDataFile();
            }
        }

        public StatisticsOuting StatisticsOuting
        {
            get
            {
                return m_statisticsOuting;
            }
        }

        /// <summary>
        /// Becomes null once UnHookStatisticsOuting runs during disposal.
        /// </summary>
        public IWatchService StatisticsWatchService
        {
            get
            {
                return Interlocked.CompareExchange(ref m_statisticsOutingAsWatchService, null, null);
            }
        }

        /// <summary>
        /// Null while no telemetry outing is hooked; CreateOuting and UnHookTelemetryOuting keep it
        /// in step with m_telemetryOuting.
        /// </summary>
        public IWatchService WatchService
        {
            get
            {
                return Interlocked.CompareExchange(ref m_telemetryOutingAsWatchService, null, null);
            }
        }

        public ITelltaleService TelltaleService
        {
            get
            {
                return Interlocked.CompareExchange(ref m_telemetryOutingAsTelltaleService, null, null);
            }
        }

        private void m_statisticsOuting_ServicesChanged()
        {
            OnServicesChanged();
        }

        /// <summary>
        /// Re-reads the current outing so the exposed service references follow whatever outing is
        /// hooked now; the same object serves both interfaces.
        /// </summary>
        private void m_telemetryOuting_ServicesChanged()
        {
            IWatchService watchService;
            ITelltaleService telltaleService;
            lock (m_telemetryOutingLock)
            {
                watchService = m_telemetryOuting;
                telltaleService = m_telemetryOuting;
            }
            Interlocked.Exchange(ref m_telemetryOutingAsWatchService, watchService);
            Interlocked.Exchange(ref m_telemetryOutingAsTelltaleService, telltaleService);
            OnServicesChanged();
        }

        /// <summary>
        /// Guarded by a lock because a Guid is a 16-byte struct, and reads and writes of it are not
        /// atomic on their own.
        /// </summary>
        public Guid SetupIdentifier
        {
            get
            {
                lock (m_setupIdentifierLock)
                {
                    return m_setupIdentifier;
                }
            }
            private set
            {
                lock (m_setupIdentifierLock)
                {
                    m_setupIdentifier = value;
                }
            }
        }

        private void OnServicesChanged()
        {
            foreach (var callback in GetCallbacks<IRadioDecodeEngineCallback>())
            {
                callback.OnServicesChanged(this);
            }
        }

        /// <summary>
        /// Only a different instance is forwarded, so changes made inside the same object are not
        /// re-sent. The stored value is also passed to later outings by CreateOuting.
        /// </summary>
        public void SetOffloadProperties(DeviceOffloadProperties properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }
            if (!ReferenceEquals(m_offloadProperties, properties))
            {
                m_offloadProperties = properties;
                TelemetryOuting telemetryOuting;
                lock (m_telemetryOutingLock)
                {
                    telemetryOuting = m_telemetryOuting;
                }
                if (telemetryOuting != null)
                {
                    telemetryOuting.UpdateOffloadProperties(properties);
                }
            }
        }

        /// <summary>
        /// Stored for outings that CreateOuting makes later, and pushed to the outing hooked now.
        /// </summary>
        public void SetDeviceInformation(string deviceName, string id, string bootVersion, string osVersion, string applicationVersion, int deviceMetafileVersion, IEnumerable<IDeviceComponent> components)
        {
            m_deviceInfo = new DeviceInformation(deviceName, id, bootVersion, osVersion, applicationVersion, deviceMetafileVersion, components);
            TelemetryOuting telemetryOuting;
            lock (m_telemetryOutingLock)
            {
                telemetryOuting = m_telemetryOuting;
            }
            if (telemetryOuting != null)
            {
                telemetryOuting.UpdateDeviceInformation(m_deviceInfo);
            }
        }

        /// <summary>
        /// Changes the stored DeviceInformation in place. It does nothing before
        /// SetDeviceInformation has run, and it does not notify the current outing.
        /// </summary>
        public void UpdateDeviceId(string id)
        {
            if (m_deviceInfo != null)
            {
                m_deviceInfo.Id = id;
            }
        }

        /// <summary>
        /// The add and the subscribe happen under the same lock that Dispose and the disconnect
        /// callback use, so the connection is disposed along with the engine.
        /// </summary>
        internal void AddDataConnection(TelemetryServerConnection connection)
        {
            lock (m_serverConnectionsLock)
            {
                m_serverConnections.Add(connection);
                connection.Subscribe(this);
            }
        }

        /// <summary>
        /// Holds the body of the packet being assembled, which may span several calls; 16 KiB is
        /// well above the 255 bytes that a one-byte length allows.
        /// </summary>
        private readonly byte[] m_partialDataBuffer = new byte[16 * 1024];
        private int m_partialDataSize;
        /// <summary>
        /// Body bytes still to come while the parser is in WaitingForAllPacketData.
        /// </summary>
        private int m_dataNeeded;
        /// <summary>
        /// The high checksum byte, already shifted, saved when a buffer ends between the two
        /// checksum bytes.
        /// </summary>
        private ushort m_partialChecksum;
        /// <summary>
        /// Kept between calls, so a frame may be split across any number of stream buffers.
        /// </summary>
        private ParseState m_parseState = ParseState.SearchingForFirstSyncByte;
        /// <summary>
        /// Set once ProcessDecodeInformation has opened the PC Private for the current key, and
        /// reset by UpdateTelemetryKey. It gates the promotion to DecodingData and the
        /// serial-number check on device packets.
        /// </summary>
        private bool m_haveDecodeInfo;
        /// <summary>
        /// Byte order taken from setup information; null until that data set is processed and reset
        /// when the key changes. Device serial numbers are not checked while it is null.
        /// </summary>
        private bool? m_isLittleEndian;
        /// <summary>
        /// The outing number from the latest CreateOuting; m_previousOutingNumber is the one before
        /// it, which the flip-back guard in UpdateOuting uses.
        /// </summary>
        private OutingNumber m_outingNumber;
        private OutingNumber m_previousOutingNumber;

        private enum ParseState
        {
            SearchingForFirstSyncByte = 0,
            SearchingForSecondSyncByte = 1,
            WaitingForPacketLength = 2,
            WaitingForAllPacketData = 3,
            WaitingForFirstChecksumByte = 4,
            WaitingForSecondChecksumByte = 5,
        }

        /// <summary>
        /// The first buffer moves the status out of AwaitingData. After parsing, exactly size bytes
        /// are copied once, and that one array is queued to every server connection. The list is
        /// copied under its lock so that QueueData runs outside the lock.
        /// </summary>
        protected virtual void ProcessStreamData(byte[] buffer, int size)
        {
            if (GetDecodeStatus() == DecodeStatus.AwaitingData)
            {
                UpdateDecodeStatus(DecodeStatus.ReceivingData);
            }
            DoProcessStreamData(buffer, size);
            List<TelemetryServerConnection> serverConnections;
            lock (m_serverConnectionsLock)
            {
                serverConnections = new List<TelemetryServerConnection>(m_serverConnections);
            }
            if (serverConnections.Any())
            {
                var data = new byte[size];
                Buffer.BlockCopy(buffer, 0, data, 0, size);
                foreach (var connection in serverConnections)
                {
                    connection.QueueData(data);
                }
            }
        }

        /// <summary>
        /// Walks the buffer through the frame states, counting corrupt bytes, good and corrupt
        /// packets, and the bytes of good frames; the counts are pushed to both outings at the end.
        /// Example: FF EF 03 a b c hi lo matches sync, sync, length 3, copies a b c, reads the
        /// checksum and adds 5+3 = 8 bytes processed.
        /// </summary>
        private void DoProcessStreamData(byte[] buffer, int size)
        {
            var parseState = m_parseState;
            // The carried checksum matters only when resuming between the two checksum bytes; in
            // every other state the checksum is rebuilt from its first byte.
            ushort checksum = m_parseState == ParseState.WaitingForSecondChecksumByte ? m_partialChecksum : (ushort)0;
            int cursor = 0;
            int corruptBytes = 0;
            int bytesProcessed = 0;
            int corruptPackets = 0;
            int goodPackets = 0;
            while (cursor < size)
            {
                switch (parseState)
                {
                    case ParseState.SearchingForFirstSyncByte:
                        // Any byte before a first sync byte counts as corrupt.
                        if (buffer[cursor] == s_firstSyncByte)
                        {
                            parseState = ParseState.SearchingForSecondSyncByte;
                        }
                        else
                        {
                            ++corruptBytes;
                        }
                        ++cursor;
                        break;
                    case ParseState.SearchingForSecondSyncByte:
                        // On a mismatch the cursor does not advance, so the same byte is
                        // re-examined as a possible first sync byte; in FF FF EF, the second FF
                        // starts the frame.
                        if (buffer[cursor] == s_secondSyncByte)
                        {
                            ++cursor;
                            parseState = ParseState.WaitingForPacketLength;
                        }
                        else
                        {
                            ++corruptBytes;
                            parseState = ParseState.SearchingForFirstSyncByte;
                        }
                        break;
                    case ParseState.WaitingForPacketLength:
                        // A single length byte limits the body to 0 to 255 bytes.
                        var packetLength = buffer[cursor];
                        ++cursor;
                        var endIndex = cursor + packetLength;
                        // The whole body is taken from this buffer only if at least one byte
                        // follows it. With size 10 and a length of 7 read at index 2, endIndex is
                        // 10, which is not below 10, so 7 bytes are saved with 0 still needed, and
                        // the next call copies nothing and moves on to the checksum.
                        if (endIndex < size)
                        {
                            Buffer.BlockCopy(buffer, cursor, m_partialDataBuffer, 0, endIndex - cursor);
                            m_partialDataSize = endIndex - cursor;
                            cursor = endIndex;
                            parseState = ParseState.WaitingForFirstChecksumByte;
                        }
                        else
                        {
                            m_partialDataSize = size - cursor;
                            Buffer.BlockCopy(buffer, cursor, m_partialDataBuffer, 0, m_partialDataSize);
                            m_dataNeeded = packetLength - m_partialDataSize;
                            cursor = size;
                            parseState = ParseState.WaitingForAllPacketData;
                        }
                        break;
                    // This state is entered only at the end of a call, so the remaining body bytes
                    // always start at index 0 of the next buffer. When size equals the bytes
                    // needed, everything is consumed and the state stays with 0 needed.
                    case ParseState.WaitingForAllPacketData:
                        if (size > m_dataNeeded)
                        {
                            Buffer.BlockCopy(buffer, 0, m_partialDataBuffer, m_partialDataSize, m_dataNeeded);
                            m_partialDataSize += m_dataNeeded;
                            cursor = m_dataNeeded;
                            parseState = ParseState.WaitingForFirstChecksumByte;
                        }
                        else
                        {
                            Buffer.BlockCopy(buffer, 0, m_partialDataBuffer, m_partialDataSize, size);
                            m_partialDataSize += size;
                            m_dataNeeded -= size;
                            cursor = size;
                        }
                        break;
                    case ParseState.WaitingForFirstChecksumByte:
                        // The high checksum byte arrives first; shifting it leaves the low byte
                        // zero for the second byte to fill.
                        checksum = (ushort)(buffer[cursor] << 8);
                        ++cursor;
                        parseState = ParseState.WaitingForSecondChecksumByte;
                        break;
                    case ParseState.WaitingForSecondChecksumByte:
                        checksum += buffer[cursor];
                        ++cursor;
                        // Computed over the assembled body only, with the same seed for every
                        // packet.
                        var computedChecksum = s_crc.CalculateChecksum(0xffff, m_partialDataBuffer, m_partialDataSize);
                        if (checksum == computedChecksum)
                        {
                            // The 5 counts the two sync bytes, the length byte and the two
                            // checksum bytes.
                            bytesProcessed += 5 + m_partialDataSize;
                            // A packet that passes the checksum can still count as corrupt if
                            // ProcessPacket or its type handler rejects it.
                            if (ProcessPacket())
                            {
                                ++goodPackets;
                            }
                            else
                            {
                                ++corruptPackets;
                            }
                            parseState = ParseState.SearchingForFirstSyncByte;
                        }
                        else
                        {
                            // A failed checksum can mean the sync bytes matched by chance, so the
                            // length byte, body, checksum bytes and the rest of this buffer are
                            // copied to m_retryDataBuffer and parsed again from a sync search.
                            // This lets a real packet hidden inside be found. The nested call
                            // starts with m_parseState reset, its final state becomes this call's
                            // state, and the cursor then jumps to the end.
                            ++corruptPackets;
                            corruptBytes += 2;
                            m_retryDataBuffer[0] = (byte)m_partialDataSize;
                            Buffer.BlockCopy(m_partialDataBuffer, 0, m_retryDataBuffer, 1, m_partialDataSize);
                            int retryDataCursor = m_partialDataSize + 1;
                            m_retryDataBuffer[retryDataCursor] = (byte)(checksum & 0x0F);
                            ++retryDataCursor;
                            m_retryDataBuffer[retryDataCursor] = (byte)(checksum >> 8);
                            ++retryDataCursor;
                            Buffer.BlockCopy(buffer, cursor, m_retryDataBuffer, retryDataCursor, size - cursor);
                            retryDataCursor += size - cursor;
                            m_parseState = ParseState.SearchingForFirstSyncByte;
                            DoProcessStreamData(m_retryDataBuffer, retryDataCursor);
                            parseState = m_parseState;
                            cursor = size;
                        }
                        break;
                    default:
                        throw new UnexpectedEnumValueException("state", (int)parseState, typeof(ParseState));
                }
            }
            // The counts are pushed under the outing lock together with m_status, so every sample
            // carries the current combined status.
            lock (m_telemetryOutingLock)
            {
                if (m_statisticsOuting != null)
                {
                    m_statisticsOuting.AddStatisticsData(bytesProcessed, corruptBytes, goodPackets, corruptPackets, m_status);
                }
                if (m_telemetryOuting != null)
                {
                    m_telemetryOuting.AddStatisticsData(bytesProcessed, corruptBytes, goodPackets, corruptPackets, m_status);
                }
            }
            // Only this state carries a partial checksum into the next call.
            if (parseState == ParseState.WaitingForSecondChecksumByte)
            {
                m_partialChecksum = checksum;
            }
            m_parseState = parseState;
        }

        /// <summary>
        /// Body layout: byte 0 holds the type in its low six bits and the table index in its top
        /// two bits; bytes 1 and 2 hold a big-endian stream id used as the telemetry key; bytes 3
        /// and 4 hold the outing number; the payload starts at byte 5. Example: byte 0 = 0x41 gives
        /// type Event and table 1, and bytes 0x01 0x2C give key 300. Skipped packets still return
        /// true.
        /// </summary>
        private bool ProcessPacket()
        {
            var result = m_partialDataSize >= 5;
            if (result)
            {
                var packetStreamId = (ushort)((m_partialDataBuffer[1] << 8) + m_partialDataBuffer[2]);
                if (packetStreamId == 0)
                {
                    // ignore naked resets
                }
                else
                {
                    bool processPacket = true;
                    var outingNumber = new OutingNumber(new byte[] { m_partialDataBuffer[3], m_partialDataBuffer[4] });
                    var packetType = (PacketType)(m_partialDataBuffer[0] & 0x3f);
                    EventHeader eventHeader = null;
                    // Event packets are de-duplicated on timestamp and id before anything else; a
                    // repeat, or an event of the wrong size, never reaches UpdateOuting or the
                    // outing. The header is recorded before UpdateOuting runs.
                    if (packetType == PacketType.Event)
                    {
                        eventHeader = DecodeEventHeader();
                        if (eventHeader != null && !m_eventHeaderCache.Contains(eventHeader))
                        {
                            m_eventHeaderCache.Add(eventHeader);
                        }
                        else
                        {
                            processPacket = false;
                        }
                    }
                    // UpdateOuting runs for every packet that is not a reset, before dispatch. It
                    // may hook the outing the handler then writes into, and returns false to drop
                    // packets while the flip-back guard is active.
                    if (processPacket && UpdateOuting(packetStreamId, outingNumber, false))
                    {
                        var tableIndex = (m_partialDataBuffer[0] & 0xc0) >> 6;
                        switch (packetType)
                        {
                            case PacketType.Channel:
                                result = ProcessChannelPacket(tableIndex);
                                break;
                            case PacketType.Event:
                                result = ProcessEventPacket(tableIndex);
                                break;
                            case PacketType.Device:
                                result = ProcessDevicePacket(tableIndex);
                                break;
                            case PacketType.Test:
                                result = ProcessTestPacket(tableIndex);
                                break;
                            default:
                                result = ProcessUnknownPacket(packetType, tableIndex);
                                break;
                        }
                    }
                }
            }
            else
            {
                Log.Add(Severity.Error, s_source, "Unfeasibly small packet received on '{0}'. Size: {1}", ConnectionMessage, m_partialDataSize);
            }
            return result;
        }

        /// <summary>
        /// Uses the same UpdateOuting path with isDummy set, so the status and decode handling
        /// match real packets; the stream key is the value ProcessPacket never passes on.
        /// </summary>
        internal void CreateDummyOuting()
        {
            var stream = (ushort)0;
            var outing = new OutingNumber(new byte[2]);
            UpdateOuting(stream, outing, true);
        }

        #region Outing Management

        /// <summary>
        /// Collects any pending decode information and decides whether this packet starts an
        /// outing, keeps the current one or is dropped. It then updates the decode status and tells
        /// callbacks about new services, channel names and the setup identifier. Returns false only
        /// when the flip-back guard blocks the packet.
        /// </summary>
        private bool UpdateOuting(ushort key, OutingNumber outingNumber, bool isDummy)
        {
            var shouldKeepOuting = true;
            Guid newSetupIdentifier;
            // Runs on every packet, so decode information that callbacks on other threads deliver
            // is picked up on the parsing thread; each delivery is taken once.
            var haveDecodeInfo = PollForDecodeInformation(key, out newSetupIdentifier);
            var haveNewTelemetryDecodeKey = m_telemetryKey != key;
            // A new outing is considered when the key differs, fresh decode information has
            // arrived, there is no outing yet, or the outing number changed.
            bool createOuting = haveNewTelemetryDecodeKey || haveDecodeInfo || m_outingNumber == null || !m_outingNumber.Equals(outingNumber);
            if (createOuting)
            {
                lock (m_telemetryOutingLock)
                {
                    // Flip-back guard: a packet carrying the outing number that preceded the
                    // current one, within 10 seconds of the last creation, creates nothing and is
                    // dropped. With outings A then B created at time t, an A packet at t+3s is
                    // dropped, while at t+11s it would create outing A again.
                    if (outingNumber.Equals(m_previousOutingNumber) && DateTime.UtcNow < m_earliestNextOuting)
                    {
                        shouldKeepOuting = false;
                        createOuting = false;
                    }
                }
            }
            TelemetryOuting outing = null;
            if (createOuting)
            {
                // Registers the key and requests its decode information first; the return value
                // replaces the earlier check and is true only when the key really changed.
                haveNewTelemetryDecodeKey = UpdateTelemetryKey(key);
                createOuting = CreateOuting(key, outingNumber, isDummy, out outing);
            }
            else if (shouldKeepOuting)
            {
                // No new outing is needed, so packets continue into the one already hooked.
                lock (m_telemetryOutingLock)
                {
                    outing = m_telemetryOuting;
                }
            }
            else if (haveDecodeInfo)
            {
                // Creation was blocked, but new decode information is still applied to the current
                // outing when that outing belongs to the same key.
                lock (m_telemetryOutingLock)
                {
                    if (m_telemetryOuting.TelemetryKey == key)
                    {
                        outing = m_telemetryOuting;
                    }
                }
            }
            if (outing != null)
            {
                // Once decode information is loaded, statuses that were waiting for it become
                // DecodingData and the setup identifier is applied again. When the status is
                // already DecodingData, it is applied again only to a newly created outing. Every
                // handled path ends by pushing a zero-traffic sample so both outings record the
                // status.
                if (m_haveDecodeInfo)
                {
                    var decodeStatus = GetDecodeStatus();
                    switch (decodeStatus)
                    {
                        case DecodeStatus.AwaitingData:
                            throw new NotSupportedException();
                        case DecodeStatus.ReceivingData:
                        case DecodeStatus.HaveTelemetryKey:
                        case DecodeStatus.TimedOut:
                            haveDecodeInfo = true;
                            newSetupIdentifier = SetupIdentifier;
                            UpdateDecodeStatus(DecodeStatus.DecodingData);
                            goto case DecodeStatus.Disabled;
                        case DecodeStatus.DecodingData:
                            if (createOuting)
                            {
                                haveDecodeInfo = true;
                                newSetupIdentifier = SetupIdentifier;
                            }
                            goto case DecodeStatus.Disabled;
                        default:
                            throw new UnexpectedEnumValueException("decodeStatus", (int)decodeStatus, typeof(DecodeStatus));
                        case DecodeStatus.Disabled:
                        case DecodeStatus.TelemetryKeyNotFound:
                        case DecodeStatus.DecodeNotValid:
                        case DecodeStatus.SetupNotUnderstood:
                        case DecodeStatus.SetupDetailsNotUnderstood:
                        case DecodeStatus.DecodeFormatNotUnderstood:
                            if (m_statisticsOuting != null)
                            {
                                m_statisticsOuting.AddStatisticsData(0, 0, 0, 0, m_status);
                            }
                            outing.AddStatisticsData(0, 0, 0, 0, m_status);
                            break;
                    }
                }
                else if (haveNewTelemetryDecodeKey)
                {
                    // A new key without decode information yet returns the status to
                    // ReceivingData.
                    UpdateDecodeStatus(DecodeStatus.ReceivingData);
                }
                // Service and channel-name callbacks fire only for a new outing or new decode
                // information, and the outing receives the setup identifier only when it is known.
                if (createOuting || haveDecodeInfo)
                {
                    OnServicesChanged();
                    if (createOuting && m_telemetryChannelsDataset != null)
                    {
                        OnStatisticsChannelNamesChanged();
                    }
                    if (haveDecodeInfo && !(newSetupIdentifier == Guid.Empty))
                    {
                        outing.SetSetupIdentifier(newSetupIdentifier);
                    }
                }
            }
            return shouldKeepOuting;
        }

        /// <summary>
        /// TelemetryOuting.Get may return the outing that is already current; this method returns
        /// true only if a different outing became current. The previous outing number is recorded
        /// first for the flip-back guard, and the guard's timer restarts on every call, even when
        /// the same outing comes back.
        /// </summary>
        private bool CreateOuting(ushort key, OutingNumber outingNumber, bool isDummy, out TelemetryOuting outing)
        {
            m_previousOutingNumber = m_outingNumber;
            m_outingNumber = outingNumber;
            var fixedParametersOuting = new TelemetryOutingFixedParameters()
            {
                PCPrivateDataSetCache = PCPrivateDataSetCache,
                OffloadOptions = m_offloadOptions,
                TelemetryOptions = m_telemetryOptions,
                ChannelDatabase = m_channelDatabase,
                TelemetryChannelsDataSet = m_telemetryChannelsDataset,
                ReceptionStatusBitFields = m_receptionStatusBitFields,
            };
            var deviceParameters = new TelemetryOutingDeviceParameters()
            {
                OffloadProperties = m_offloadProperties,
                DeviceInfo = m_deviceInfo,
            };
            // Device parameters are whatever SetOffloadProperties and SetDeviceInformation last
            // stored, and are null if neither has run.
            outing = TelemetryOuting.Get(m_telemetryService, key, outingNumber, isDummy, fixedParametersOuting, deviceParameters);
            bool updateOuting;
            lock (m_telemetryOutingLock)
            {
                updateOuting = !ReferenceEquals(outing, m_telemetryOuting);
                m_earliestNextOuting = DateTime.UtcNow.Add(s_minTimeBetweenNewOutings);
            }
            if (updateOuting)
            {
                // The old outing is detached and released before the new one is stored, so the
                // engine is attached to at most one outing.
                UnHookTelemetryOuting();
                // hook new active outing
                lock (m_telemetryOutingLock)
                {
                    m_telemetryOuting = outing;
                }
                // Pushed here because the SerialNumber setter only forwards changes, and this
                // outing has not seen the current value.
                outing.UpdateSerialNumber(SerialNumber);
                Interlocked.Exchange(ref m_telemetryOutingAsWatchService, outing);
                Interlocked.Exchange(ref m_telemetryOutingAsTelltaleService, outing);
                // Callbacks the outing uses to report connection, logging status, file name,
                // service and timeout changes back to this engine.
                var radioParamters = new TelemetryOutingRadioParameters()
                {
                    Radio = this,
                    OnConnected = OnConnected,
                    OnDisconnected = OnDisconnected,
                    UpdateLoggingStatus = outing_LoggingStatusChanged,
                    UpdateLoggingFileName = outing_LoggingFileNameChanged,
                    UpdateServices = m_telemetryOuting_ServicesChanged,
                    UpdateTimeout = m_telemetryOuting_UpdateTimeOut
                };
                // If the outing refuses the radio, the engine ends with no outing; the method
                // still returns true, and UpdateOuting then sees a null outing and skips its
                // status work.
                if (outing.TryAddRadio(radioParamters))
                {
                    Log.Add(Severity.Informational, s_source, "Start of outing {0} on '{1}'", outingNumber, ConnectionMessage);
                }
                else
                {
                    Log.Add(Severity.Error, s_source, "Failed to add radio to outing {0} on '{1}'", outingNumber, ConnectionMessage);
                    outing.Release();
                    outing = null;
                    UnHookTelemetryOuting();
                }
            }
            else
            {
                // The same outing came back, so the extra reference obtained from Get is released.
                outing.Release();
            }
            return updateOuting;
        }

        /// <summary>
        /// Clears the field under the lock, then clears the service references, then detaches the
        /// radio and releases the outing outside the lock. It does nothing further when no outing
        /// is hooked.
        /// </summary>
        private void UnHookTelemetryOuting()
        {
            TelemetryOuting telemetryOuting;
            lock (m_telemetryOutingLock)
            {
                telemetryOuting = m_telemetryOuting;
                m_telemetryOuting = null;
            }
            Interlocked.Exchange(ref m_telemetryOutingAsWatchService, null);
            Interlocked.Exchange(ref m_telemetryOutingAsTelltaleService, null);
            if (telemetryOuting != null)
            {
                telemetryOuting.RemoveRadio(this);
                telemetryOuting.Release();
            }
        }

        /// <summary>
        /// Called from Dispose. Afterwards, every statistics push in this class is skipped by its
        /// null check.
        /// </summary>
        private void UnHookStatisticsOuting()
        {
            StatisticsOuting statisticsOuting;
            lock (m_telemetryOutingLock)
            {
                statisticsOuting = m_statisticsOuting;
                m_statisticsOuting = null;
            }
            Interlocked.Exchange(ref m_statisticsOutingAsWatchService, null);
            if (statisticsOuting != null)
            {
                statisticsOuting.Dispose();
            }
        }

        /// <summary>
        /// Timeout callback from the outing. States in which data was flowing or expected become
        /// TimedOut, and a zero sample records it; states that are disabled, already timed out or
        /// failed are left alone. UpdateOuting later moves TimedOut back to DecodingData once
        /// decode information is loaded.
        /// </summary>
        private void m_telemetryOuting_UpdateTimeOut()
        {
            var decodeStatus = GetDecodeStatus();
            switch (decodeStatus)
            {
                case DecodeStatus.AwaitingData:
                case DecodeStatus.ReceivingData:
                case DecodeStatus.HaveTelemetryKey:
                case DecodeStatus.DecodingData:
                    UpdateDecodeStatus(DecodeStatus.TimedOut);
                    lock (m_telemetryOutingLock)
                    {
                        if (m_statisticsOuting != null)
                        {
                            m_statisticsOuting.AddStatisticsData(0, 0, 0, 0, m_status);
                        }
                        if (m_telemetryOuting != null)
                        {
                            m_telemetryOuting.AddStatisticsData(0, 0, 0, 0, m_status);
                        }

                    }
                    // Jumping to the Disabled case just leaves the switch.
                    goto case DecodeStatus.Disabled;
                default:
                    throw new UnexpectedEnumValueException("decodeStatus", (int)decodeStatus, typeof(DecodeStatus));
                case DecodeStatus.Disabled:
                case DecodeStatus.TimedOut:
                case DecodeStatus.TelemetryKeyNotFound:
                case DecodeStatus.DecodeNotValid:
                case DecodeStatus.SetupNotUnderstood:
                case DecodeStatus.SetupDetailsNotUnderstood:
                case DecodeStatus.DecodeFormatNotUnderstood:
                    break;
            }
        }

        #endregion

        #region PacketProcessing

        /// <summary>
        /// The low six bits hold the kind and the top two bits hold the table, so members alias
        /// each other: Channel, Table1 and Table1Channel are all 0. ProcessPacket masks with 0x3f,
        /// so its switch compares on the kind alone.
        /// </summary>
        private enum PacketType
        {
            Channel = 0x0,
            Event = 0x1,
            Device = 0x2,
            Test = 0x3,
            Table1 = 0x0,
            Table2 = 0x40,
            Table3 = 0x80,
            Table4 = 0xc0,
            Table1Channel = 0x0,
            Table1Event = 0x1,
            Table1Device = 0x2,
            Table1Test = 0x3,
            Table2Channel = 0x40,
            Table2Event = 0x41,
            Table2Device = 0x42,
            Table2Test = 0x43,
            Table3Channel = 0x80,
            Table3Event = 0x81,
            Table3Device = 0x82,
            Table3Test = 0x83,
            Table4Channel = 0xc0,
            Table4Event = 0xc1,
            Table4Device = 0xc2,
            Table4Test = 0xc3,
        }

        /// <summary>
        /// The payload after the 5-byte header is copied out whatever its length, including zero.
        /// It is written to the outing that UpdateOuting hooked for this packet.
        /// </summary>
        private bool ProcessChannelPacket(int tableIndex)
        {
            var data = new byte[m_partialDataSize - 5];
            Buffer.BlockCopy(m_partialDataBuffer, 5, data, 0, data.Length);
            m_telemetryOuting.AddChannelPacket(this, tableIndex, data);
            return true;
        }

        /// <summary>
        /// Identifies an event by its device timestamp and id, taken from the first 12 bytes of the
        /// event payload.
        /// </summary>
        private class EventHeader
        {
            public readonly ulong DeviceTimestamp;
            public readonly uint Id;

            public EventHeader(ulong deviceTimestamp, uint id)
            {
                DeviceTimestamp = deviceTimestamp;
                Id = id;
            }
        }
        /// <summary>
        /// Value equality used to spot repeated events. Two nulls are equal, and the hash XORs the
        /// hashes of both fields.
        /// </summary>
        private sealed class EventHeaderComparer : IEqualityComparer<EventHeader>
        {
            private static readonly EventHeaderComparer s_instance = new EventHeaderComparer();

            private EventHeaderComparer()
            {
            }
            public static EventHeaderComparer Instance
            {
                get
                {
                    return s_instance;
                }
            }
            public bool Equals(EventHeader x, EventHeader y)
            {
                bool result;
                if (x == null)
                {
                    result = y == null;
                }
                else if (y == null)
                {
                    result = false;
                }
                else
                {
                    result = ((x.Id == y.Id) && (x.DeviceTimestamp == y.DeviceTimestamp));
                }
                return result;
            }
            public int GetHashCode(EventHeader obj)
            {
                if (obj != null)
                {
                    return (obj.Id.GetHashCode() ^ obj.DeviceTimestamp.GetHashCode());
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Recently seen event headers, created with a size of 10 and compared with
        /// EventHeaderComparer, so an event that is sent again is handled once while it is still
        /// held.
        /// </summary>
        private readonly RingBuffer<EventHeader> m_eventHeaderCache = new RingBuffer<EventHeader>(10, EventHeaderComparer.Instance);

        /// <summary>
        /// Event packets must be exactly 69 bytes: the 5-byte header plus a 64-byte payload. An
        /// 8-byte timestamp and then a 4-byte id are read from the payload start. Any other size is
        /// logged and gives null.
        /// </summary>
        private EventHeader DecodeEventHeader()
        {
            EventHeader eventHeader = null;
            if (m_partialDataSize == 69)
            {
                using (Stream stream = new MemoryStream(m_partialDataBuffer, 5, 64, false))
                {
                    var reader = new ByteReader(stream, true);
                    var timestamp = reader.Read<ulong>();
                    var id = reader.Read<uint>();
                    eventHeader = new EventHeader(timestamp, id);
                }
            }
            else
            {
                Log.Add(Severity.Error, s_source, "Incorrectly sized event packet received on '{0}'. Size: {1}", ConnectionMessage, m_partialDataSize);
            }
            return eventHeader;
        }

        /// <summary>
        /// The size is checked again because this handler returns the packet's verdict; the 64-byte
        /// payload is copied into a new array for the outing.
        /// </summary>
        private bool ProcessEventPacket(int tableIndex)
        {
            var result = (m_partialDataSize == 69);
            if (result)
            {
                var data = new byte[64];
                Buffer.BlockCopy(m_partialDataBuffer, 5, data, 0, data.Length);
                m_telemetryOuting.AddEventPacket(this, tableIndex, data);
            }
            else
            {
                Log.Add(Severity.Error, s_source, "Incorrectly sized event packet received on '{0}'. Size: {1}", ConnectionMessage, m_partialDataSize);
            }
            return result;
        }

        /// <summary>
        /// Device packets are 7 bytes: the header plus a 2-byte serial number. The serial is
        /// compared only after decode information and byte order are known; before that the packet
        /// is accepted. Bytes 0x12 0x34 read as 0x3412 little-endian and 0x1234 big-endian, and a
        /// mismatch with SerialNumber logs a warning and counts the packet as corrupt.
        /// </summary>
        private bool ProcessDevicePacket(int tableIndex)
        {
            var result = (m_partialDataSize == 7);
            if (result)
            {
                if (m_haveDecodeInfo && m_isLittleEndian != null)
                {
                    ushort deviceSerialNumber;
                    if (m_isLittleEndian.Value)
                    {
                        deviceSerialNumber = (ushort)((m_partialDataBuffer[6] << 8) + m_partialDataBuffer[5]);
                    }
                    else
                    {
                        deviceSerialNumber = (ushort)((m_partialDataBuffer[5] << 8) + m_partialDataBuffer[6]);
                    }
                    var keySerialNumber = SerialNumber;
                    result = (keySerialNumber == deviceSerialNumber);
                    if (!result)
                    {
                        Log.Add(Severity.Warning, s_source, "Mismatched Serial Number on '{0}' - Telemetry packets give: 0x{1:X}, Telemetry table {2} key gives: 0x{3:X}", ConnectionMessage, deviceSerialNumber, tableIndex, keySerialNumber);
                    }
                }
            }
            else
            {
                Log.Add(Severity.Error, s_source, "Incorrectly sized device packet received on '{0}'. Size: {1}", ConnectionMessage, m_partialDataSize);
            }
            return result;
        }

        private bool ProcessTestPacket(int tableIndex)
        {
            // Logged and always counted as good.
            Log.Add(Severity.Informational, s_source, "Received Telemetry Test Message from table {0} on '{1}'", tableIndex, ConnectionMessage);
            return true;
        }

        /// <summary>
        /// Types already logged, so each unknown type is logged once per engine, though every
        /// occurrence still counts as corrupt.
        /// </summary>
        private readonly List<PacketType> m_reportedUnknownPackets = new List<PacketType>();

        private bool ProcessUnknownPacket(PacketType type, int tableIndex)
        {
            if (!m_reportedUnknownPackets.Contains(type))
            {
                m_reportedUnknownPackets.Add(type);
                Log.Add(Severity.Error, s_source, "Unknown packet type {0} received on '{1}' from table {2}", (int)type, ConnectionMessage, tableIndex);
            }
            return false;
        }

        #endregion

        #region Status Management

        /// <summary>
        /// Values occupy bits 16 to 19 of m_status and must match the entries that CreateBitFields
        /// adds.
        /// </summary>
        private enum DecodeStatus
        {
            Disabled = 0x00000,
            AwaitingData = 0x10000,
            ReceivingData = 0x20000,
            HaveTelemetryKey = 0x30000,
            DecodingData = 0x40000,
            TimedOut = 0x50000,
            TelemetryKeyNotFound = 0x60000,
            DecodeNotValid = 0x70000,
            SetupNotUnderstood = 0x80000,
            SetupDetailsNotUnderstood = 0x90000,
            DecodeFormatNotUnderstood = 0xa0000,
        }

        /// <summary>
        /// Replaces the low half of m_status and keeps the decode half; for example, 0x20005 with
        /// connection status 3 becomes 0x20003. The new value is pushed to both outings. An error
        /// switches the message and engine state to the connection error; the first call without an
        /// error afterwards restores the decode text and state. Calls after disposal are ignored.
        /// </summary>
        protected void SetConnectionStatusValue(ushort connectionStatus, string description, bool isError = false, bool isFatalError = false)
        {
            if (!IsDisposed)
            {
                lock (m_statusLock)
                {
                    m_status = (int)(m_status & s_decodeStatusBitMask) + connectionStatus;
                }
                OnIsDecodingDataChanged();
                lock (m_telemetryOutingLock)
                {
                    if (m_statisticsOuting != null)
                    {
                        m_statisticsOuting.AddStatisticsData(0, 0, 0, 0, m_status);
                    }
                    if (m_telemetryOuting != null)
                    {
                        m_telemetryOuting.AddStatisticsData(0, 0, 0, 0, m_status);
                    }
                }
                if (isError)
                {
                    m_haveConnectionError = true;
                    UpdateConnectionStatusMessage(description);
                    UpdateState(isFatalError ? DecodeEngineStatus.FatalError : DecodeEngineStatus.Warning);
                }
                else if (m_haveConnectionError)
                {
                    m_haveConnectionError = false;
                    UpdateConnectionStatusMessage(GetDecodeStatusText());
                    UpdateState(GetDecodeEngineStatus());
                }
            }
        }

        /// <summary>
        /// ReceivingData, HaveTelemetryKey, DecodingData and all of the decode failure statuses map
        /// to Active, TimedOut maps to Warning, AwaitingData maps to Inactive and Disabled maps to
        /// Disabled.
        /// </summary>
        private DecodeEngineStatus GetDecodeEngineStatus()
        {
            DecodeEngineStatus result;
            var decodeStatus = GetDecodeStatus();
            switch (decodeStatus)
            {
                case DecodeStatus.ReceivingData:
                case DecodeStatus.HaveTelemetryKey:
                case DecodeStatus.DecodingData:
                    result = DecodeEngineStatus.Active;
                    break;
                case DecodeStatus.Disabled:
                    result = DecodeEngineStatus.Disabled;
                    break;
                case DecodeStatus.AwaitingData:
                    result = DecodeEngineStatus.Inactive;
                    break;
                case DecodeStatus.TimedOut:
                    result = DecodeEngineStatus.Warning;
                    break;
                case DecodeStatus.TelemetryKeyNotFound:
                case DecodeStatus.DecodeNotValid:
                case DecodeStatus.SetupNotUnderstood:
                case DecodeStatus.SetupDetailsNotUnderstood:
                case DecodeStatus.DecodeFormatNotUnderstood:
                    result = DecodeEngineStatus.Active;
                    break;
                default:
                    throw new UnexpectedEnumValueException("decodeStatus", (int)decodeStatus, typeof(DecodeStatus));
            }
            return result;
        }

        /// <summary>
        /// Uses the same resource strings as the decode-status bit field entries, so the message
        /// and the status display agree.
        /// </summary>
        private string GetDecodeStatusText()
        {
            string result;
            var decodeStatus = GetDecodeStatus();
            switch (decodeStatus)
            {
                case DecodeStatus.Disabled:
                    result = Resources.DecodeDisabled;
                    break;
                case DecodeStatus.AwaitingData:
                    result = Resources.AwaitingData;
                    break;
                case DecodeStatus.ReceivingData:
                    result = Resources.ReceivingData;
                    break;
                case DecodeStatus.HaveTelemetryKey:
                    result = Resources.HaveTelemetryKey;
                    break;
                case DecodeStatus.DecodingData:
                    result = Resources.DecodingData;
                    break;
                case DecodeStatus.TelemetryKeyNotFound:
                    result = Resources.TelemetryKeyNotFound;
                    break;
                case DecodeStatus.DecodeNotValid:
                    result = Resources.DecodeNotValid;
                    break;
                case DecodeStatus.SetupNotUnderstood:
                    result = Resources.SetupNotUnderstood;
                    break;
                case DecodeStatus.SetupDetailsNotUnderstood:
                    result = Resources.SetupDetailsNotUnderstood;
                    break;
                case DecodeStatus.DecodeFormatNotUnderstood:
                    result = Resources.DecodeFormatNotUnderstood;
                    break;
                case DecodeStatus.TimedOut:
                    result = Resources.TimedOut;
                    break;
                default:
                    throw new UnexpectedEnumValueException("decodeStatus", (int)decodeStatus, typeof(DecodeStatus));
            }
            return result;
        }

        /// <summary>
        /// Forces the decode half to DecodingData and freezes it: every later UpdateDecodeStatus
        /// call is ignored. The message and state change only when no connection error is showing.
        /// </summary>
        protected void OverrideDecodeStatusAsDecodingData()
        {
            lock (m_statusLock)
            {
                m_disableDecodeStatusUpdates = true;
                m_status = (m_status & 0xffff) + ((int)DecodeStatus.DecodingData);
            }
            OnIsDecodingDataChanged();
            if (!m_haveConnectionError)
            {
                UpdateConnectionStatusMessage(GetDecodeStatusText());
                UpdateState(GetDecodeEngineStatus());
            }
        }

        /// <summary>
        /// Logs the new status and replaces the decode half while keeping the connection half; for
        /// example, 0x10003 with ReceivingData becomes 0x20003. Notification runs outside the lock.
        /// While updates are frozen, nothing changes and nothing is notified.
        /// </summary>
        private void UpdateDecodeStatus(DecodeStatus decodeStatus)
        {
            var needUpdate = false;
            lock (m_statusLock)
            {
                if (!m_disableDecodeStatusUpdates)
                {
                    needUpdate = true;
                    switch (decodeStatus)
                    {
                        case DecodeStatus.Disabled:
                            Log.Add(Severity.Informational, s_source, "Decode disabled");
                            break;
                        case DecodeStatus.AwaitingData:
                            Log.Add(Severity.Informational, s_source, "Awaiting data");
                            break;
                        case DecodeStatus.ReceivingData:
                            Log.Add(Severity.Informational, s_source, "Receiving data");
                            break;
                        case DecodeStatus.HaveTelemetryKey:
                            Log.Add(Severity.Informational, s_source, "Telemetry Key obtained: {0}", m_telemetryKey);
                            break;
                        case DecodeStatus.DecodingData:
                            Log.Add(Severity.Informational, s_source, "Decoding Telemetry Data");
                            break;
                        case DecodeStatus.TelemetryKeyNotFound:
                            Log.Add(Severity.Error, s_source, "Unable to locate Telemetry Key: {0}", m_telemetryKey);
                            break;
                        case DecodeStatus.DecodeNotValid:
                            Log.Add(Severity.Error, s_source, "Unable to extract Telemetry definition from PC Private");
                            break;
                        case DecodeStatus.SetupNotUnderstood:
                            Log.Add(Severity.Error, s_source, "Unable to locate PC Private for Setup Identifier: {0}", SetupIdentifier);
                            break;
                        case DecodeStatus.SetupDetailsNotUnderstood:
                            Log.Add(Severity.Error, s_source, "Unable to extract setup name from PC Private");
                            break;
                        case DecodeStatus.DecodeFormatNotUnderstood:
                            Log.Add(Severity.Error, s_source, "Unable to decode Telemetry Key details ({0})", m_telemetryKey);
                            break;
                        case DecodeStatus.TimedOut:
                            Log.Add(Severity.Informational, s_source, "Telemetry Data Timed Out");
                            break;
                        default:
                            throw new UnexpectedEnumValueException("decodeStatus", (int)decodeStatus, typeof(DecodeStatus));
                    }
                    m_status = (m_status & 0xffff) + ((int)decodeStatus);
                }
            }
            if (needUpdate)
            {
                OnIsDecodingDataChanged();
                if (!m_haveConnectionError)
                {
                    UpdateConnectionStatusMessage(GetDecodeStatusText());
                    UpdateState(GetDecodeEngineStatus());
                }
            }
        }

        private DecodeStatus GetDecodeStatus()
        {
            // Masking clears the connection half, so the result is a pure DecodeStatus value.
            return (DecodeStatus)(int)(m_status & s_decodeStatusBitMask);
        }

        private void OnIsDecodingDataChanged()
        {
            foreach (var callback in GetCallbacks<IRadioDecodeEngineCallback>())
            {
                callback.OnIsDecodingDataChanged(this);
            }
        }

        #endregion

        #region Decode Information

        /// <summary>
        /// On a new key, the decode state and byte order are forgotten, any pending handoff is
        /// cleared and the requested key is recorded before the cache is asked. Returns true only
        /// when the key changed.
        /// </summary>
        private bool UpdateTelemetryKey(ushort key)
        {
            var haveNewTelemetryDecodeInfo = false;
            if (m_telemetryKey != key)
            {
                m_telemetryKey = key;
                m_haveDecodeInfo = false;
                m_isLittleEndian = null;
                Log.Add(Severity.Informational, s_source, "Detected Telemetry Key {0}", key);
                lock (m_telemetryDecodeInfoLock)
                {
                    m_haveNewTelemetryDecodeInfo = false;
                    m_telemetryKeyBeingRequested = key;
                }
                // The answer comes back through TelemetryDecodeCache_GotDecodeInformation and is
                // taken on a later packet by PollForDecodeInformation.
                TelemetryDecodeCache.GetDecodeInformation(key, TelemetryDecodeCache_GotDecodeInformation);
                OnConnected();
                haveNewTelemetryDecodeInfo = true;
            }
            return haveNewTelemetryDecodeInfo;
        }

        private void TelemetryDecodeCache_GotDecodeInformation(bool success, TelemetryDecodeInformation info)
        {
            if (success)
            {
                SetDecodeInformation(info);
            }
            else
            {
                // Reports whichever key was being requested when the answer arrived.
                OnDecodeInformationNotFound(m_telemetryKeyBeingRequested);
            }
        }

        /// <summary>
        /// Overridable by derived engines; the base only logs a warning.
        /// </summary>
        protected virtual void OnDecodeInformationNotFound(ushort key)
        {
            Log.Add(Severity.Warning, s_source, "Failed to obtain decode information for Telemetry Key");
        }

        /// <summary>
        /// The first information wins: while an earlier delivery is still waiting to be taken,
        /// later ones are ignored. It also sets m_telemetryKey to the key inside the info.
        /// </summary>
        protected void SetDecodeInformation(TelemetryDecodeInformation info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            lock (m_telemetryDecodeInfoLock)
            {
                if (!m_haveNewTelemetryDecodeInfo)
                {
                    Log.Add(Severity.Informational, s_source, "Obtained decode for Telemetry Key {0}", info.Key);
                    m_telemetryKey = info.Key;
                    m_haveNewTelemetryDecodeInfo = true;
                    m_telemetryDecodeInfo = info;
                }
            }
        }

        /// <summary>
        /// Takes the pending information only when it belongs to this packet's key; otherwise it
        /// stays pending. Returns true with the resulting setup identifier after processing it, and
        /// reports TelemetryKeyNotFound when the flag was set without information.
        /// </summary>
        private bool PollForDecodeInformation(ushort key, out Guid setupIdentifier)
        {
            var result = false;
            setupIdentifier = Guid.Empty;
            bool haveNewTelemetryDecodeInfo;
            TelemetryDecodeInformation information = null;
            lock (m_telemetryDecodeInfoLock)
            {
                haveNewTelemetryDecodeInfo = m_haveNewTelemetryDecodeInfo && key == m_telemetryKeyBeingRequested;
                if (haveNewTelemetryDecodeInfo)
                {
                    information = m_telemetryDecodeInfo;
                    m_telemetryDecodeInfo = null;
                    m_haveNewTelemetryDecodeInfo = false;
                }
            }
            if (haveNewTelemetryDecodeInfo)
            {
                if (information != null)
                {
                    UpdateDecodeStatus(DecodeStatus.HaveTelemetryKey);
                    setupIdentifier = ProcessDecodeInformation(information);
                    result = true;
                }
                else
                {
                    UpdateDecodeStatus(DecodeStatus.TelemetryKeyNotFound);
                }
            }
            return result;
        }

        /// <summary>
        /// If nothing is pending, an updated key list from the decode cache can satisfy the
        /// outstanding request without a new lookup.
        /// </summary>
        private void TelemetryDecodeCache_TelemetryDecodeKeysChanged(IEnumerable<TelemetryDecodeInformation> keys)
        {
            lock (m_telemetryDecodeInfoLock)
            {
                if (!m_haveNewTelemetryDecodeInfo)
                {
                    m_telemetryDecodeInfo = keys.FirstOrDefault(info => info.Key == m_telemetryKeyBeingRequested);
                    if (m_telemetryDecodeInfo != null)
                    {
                        Log.Add(Severity.Informational, s_source, "Obtained decode for Telemetry Key {0}", m_telemetryKeyBeingRequested);
                        m_haveNewTelemetryDecodeInfo = true;
                    }
                }
            }
        }

        /// <summary>
        /// The PC Private is reopened only when the setup identifier changed or decoding is not
        /// active; otherwise the current decode is kept and only the serial number and callbacks
        /// are refreshed. A missing PC Private gives SetupNotUnderstood and returns Guid.Empty.
        /// m_haveDecodeInfo is set whenever the PC Private opens, whatever status results, and the
        /// stream is always disposed.
        /// </summary>
        private Guid ProcessDecodeInformation(TelemetryDecodeInformation info)
        {
            var decodeStatus = DecodeStatus.DecodeFormatNotUnderstood;
            var setupIdentifier = SetupIdentifier;
            if (info != null)
            {
                decodeStatus = GetDecodeStatus();
                if (setupIdentifier != info.SetupIdentifier || decodeStatus != DecodeStatus.DecodingData)
                {
                    setupIdentifier = info.SetupIdentifier;
                    SetupIdentifier = setupIdentifier;
                    m_telemetryChannelsDataset = null;
                    Stream pcPrivate;
                    if (PCPrivateDataSetCache.TryOpenDataSetRead(setupIdentifier, out pcPrivate))
                    {
                        try
                        {
                            decodeStatus = ProcessPCPrivate(pcPrivate, info);
                            m_haveDecodeInfo = true;
                        }
                        finally
                        {
                            pcPrivate.Dispose();
                        }
                    }
                    else
                    {
                        decodeStatus = DecodeStatus.SetupNotUnderstood;
                        setupIdentifier = Guid.Empty;
                    }
                }
                SerialNumber = info.SerialNumber;
                foreach (var callback in GetCallbacks<IRadioDecodeEngineCallback>())
                {
                    callback.OnConnectedDeviceChanged(this);
                }
            }
            UpdateDecodeStatus(decodeStatus);
            return setupIdentifier;
        }

        /// <summary>
        /// Returns DecodeNotValid when the channels data set belongs to another setup or the file
        /// format is bad, SetupDetailsNotUnderstood when setup information is missing or an
        /// IOException occurs, and DecodingData otherwise. The channel database snapshot is
        /// imported whenever the channels data set is accepted.
        /// </summary>
        private DecodeStatus ProcessPCPrivate(Stream stream, TelemetryDecodeInformation info)
        {
            DecodeStatus decodeStatus = DecodeStatus.DecodeNotValid;
            try
            {
                using (IDataSetStore store = DataSetStoreOperations.GetPCPrivateDataSetStore(stream))
                {
                    if (ProcessTelemetryChannelsDataSet(store, info.SetupIdentifier))
                    {
                        SerialNumber = info.SerialNumber;
                        if (ProcessSetupInformationDataSet(store, info.SetupIdentifier))
                        {
                            decodeStatus = DecodeStatus.DecodingData;
                        }
                        else
                        {
                            decodeStatus = DecodeStatus.SetupDetailsNotUnderstood;
                        }
                        ProcessChannelDatabaseSnapshot(store);
                    }
                }
            }
            catch (System.IO.FileFormatException)
            {
                // stream is trash, don't use it
                stream.Dispose();
                stream = null;
                // Evicting the bad entry lets a later copy of the PC Private replace it; the
                // status stays DecodeNotValid.
                PCPrivateDataSetCache.Remove(info.SetupIdentifier);
            }
            catch (System.IO.IOException ex)
            {
                Log.Add(Severity.Warning, s_source, "Unable to decode setup: {0}", ex.Message);
                decodeStatus = DecodeStatus.SetupDetailsNotUnderstood;
            }
            return decodeStatus;
        }

        /// <summary>
        /// A channels data set that is not valid is accepted without configuring statistics. A
        /// valid one with a matching setup configures both outings' statistics and adopts its
        /// channel names. A valid one for another setup is rejected. The created data set is kept
        /// either way and passed to later outings.
        /// </summary>
        private bool ProcessTelemetryChannelsDataSet(IDataSetStore store, Guid setupIdentifier)
        {
            var result = false;
            m_telemetryChannelsDataset = new TelemetryChannelsDataSet(store);
            if (m_telemetryChannelsDataset.IsValid)
            {
                if (setupIdentifier == m_telemetryChannelsDataset.SetupIdentifier)
                {
                    StatisticsOuting statisticsOuting;
                    TelemetryOuting telemetryOuting;
                    lock (m_telemetryOutingLock)
                    {
                        statisticsOuting = m_statisticsOuting;
                        telemetryOuting = m_telemetryOuting;
                    }
                    if (statisticsOuting != null || telemetryOuting != null)
                    {
                        var channelInformationDataSet = new ChannelInformationDataSet(store);
                        if (statisticsOuting != null)
                        {
                            statisticsOuting.ConfigureTelemetryStatistics(m_telemetryChannelsDataset, m_receptionStatusBitFields, channelInformationDataSet.BitFields);
                        }
                        if (telemetryOuting != null)
                        {
                            telemetryOuting.ConfigureTelemetryStatistics(m_telemetryChannelsDataset, m_receptionStatusBitFields, channelInformationDataSet.BitFields);
                        }
                    }
                    Interlocked.Exchange(ref m_amountOfBadDataReceivedName, m_telemetryChannelsDataset.AmountOfBadDataReceived);
                    Interlocked.Exchange(ref m_numberOfBadTelemetryPacketsName, m_telemetryChannelsDataset.NumberOfBadTelemetryPackets);
                    Interlocked.Exchange(ref m_numberOfTelemetryPacketsName, m_telemetryChannelsDataset.NumberOfTelemetryPackets);
                    Interlocked.Exchange(ref m_coverageName, m_telemetryChannelsDataset.TelemetryCoverage);
                    Interlocked.Exchange(ref m_receptionStatusName, m_telemetryChannelsDataset.TelemetryReceptionStatus);
                    Interlocked.Exchange(ref m_telemetryReceptionThroughputName, m_telemetryChannelsDataset.TelemetryReceptionThroughput);
                    OnStatisticsChannelNamesChanged();
                    result = true;
                }
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Accepted only when valid and for the same setup. It supplies the byte order used for
        /// device packets and a setup time formatted as short date and short time in the current
        /// culture.
        /// </summary>
        private bool ProcessSetupInformationDataSet(IDataSetStore store, Guid setupIdentifier)
        {
            var result = false;
            var siDataSet = new SetupInformationDataSet(store);
            if (siDataSet.IsValid && setupIdentifier == siDataSet.SetupIdentifier)
            {
                m_isLittleEndian = siDataSet.IsLittleEndian;
                var setupTime = string.Format(CultureInfo.CurrentCulture, "{0} {1}", siDataSet.SetupTime.ToShortDateString(), siDataSet.SetupTime.ToShortTimeString());
                Interlocked.Exchange(ref m_setupName, siDataSet.SetupName);
                Interlocked.Exchange(ref m_deviceName, siDataSet.DeviceName);
                Interlocked.Exchange(ref m_variant, siDataSet.Variant);
                Interlocked.Exchange(ref m_setupTime, setupTime);
                foreach (var callback in GetCallbacks<IRadioDecodeEngineCallback>())
                {
                    callback.OnSetupInformationChanged(this);
                }
                result = true;
            }
            return result;
        }

        private void ProcessChannelDatabaseSnapshot(IDataSetStore store)
        {
            Stream stream;
            if (store.DataSets.TryGetValue(DataSetStoreOperations.ChannelDatabaseSnapshotName, out stream))
            {
                // Rewound before import, since the stream's position in the store is not known
                // here.
                stream.Position = 0;
                m_channelDatabase.Import(stream, false);
            }
        }

        #endregion

        private void OnStatisticsChannelNamesChanged()
        {
            foreach (var callback in GetCallbacks<IRadioDecodeEngineCallback>())
            {
                callback.OnStatisticsChannelNamesChanged(this);
            }
        }

        /// <summary>
        /// When the PC Private for the current setup is copied into the cache later, decode
        /// information is requested again so that a later packet reprocesses it; key 0 is skipped.
        /// </summary>
        private void PCPrivateDataSetCache_DataSetCopiedIn(Guid setupIdentifier)
        {
            bool refresh = false;
            lock (m_setupIdentifierLock)
            {
                refresh = m_setupIdentifier == setupIdentifier;
            }
            if (refresh && m_telemetryKey != 0)
            {
                TelemetryDecodeCache.GetDecodeInformation(m_telemetryKey, TelemetryDecodeCache_GotDecodeInformation);
            }
        }

        #region ITelemetryConnectionCallback

        /// <summary>
        /// Empty hooks that derived engines override; the explicit interface methods below validate
        /// the argument and then call them.
        /// </summary>
        protected virtual void OnConnected(TelemetryConnection connection)
        {
        }
        protected virtual void OnDisconnected(TelemetryConnection connection)
        {
        }
        protected virtual void OnConnectionFailed(TelemetryConnection connection)
        {
        }
        protected virtual void OnProtocolMismatch(TelemetryConnection connection)
        {
        }
        protected virtual void OnProtocolVersionMismatch(TelemetryConnection connection)
        {
        }
        void ITelemetryConnectionCallback.OnConnected(TelemetryConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            OnConnected(connection);
        }
        /// <summary>
        /// A server connection is dropped from the forwarding list and unsubscribed before the hook
        /// runs, and it is disposed last so the hook still sees a live connection.
        /// </summary>
        void ITelemetryConnectionCallback.OnDisconnected(TelemetryConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            var serverConnection = connection as TelemetryServerConnection;
            if (serverConnection != null)
            {
                lock (m_serverConnectionsLock)
                {
                    m_serverConnections.Remove(serverConnection);
                }
            }
            connection.Unsubscribe(this);
            OnDisconnected(connection);
            connection.Dispose();
        }
        void ITelemetryConnectionCallback.OnConnectionFailed(TelemetryConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            OnConnectionFailed(connection);
        }
        void ITelemetryConnectionCallback.OnProtocolMismatch(TelemetryConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            OnProtocolMismatch(connection);
        }
        void ITelemetryConnectionCallback.OnProtocolVersionMismatch(TelemetryConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            OnProtocolVersionMismatch(connection);
        }

        #endregion
    }
}
