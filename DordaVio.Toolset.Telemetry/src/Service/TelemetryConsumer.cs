using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// The base of the consumers of an outing's decoded telemetry (the logger that writes the
    /// outing's data file and the sender that serves it to data analysis clients). A consumer runs
    /// its own STA thread (data access creators and writers need one), which hands the data
    /// gathered so far to the derived consumer when asked to and, with interval logging, at each
    /// update interval. The consumer describes the outing's channels, events, groups and blobs
    /// to its creator from the setup's PC private.
    /// </summary>
    /// <typeparam name="TCreator">The creator that describes the outing to the consumer's
    /// writer.</typeparam>
    internal abstract class TelemetryConsumer<TCreator> : IDisposable where TCreator : DAECreator
    {
        private const string s_staticTestEventName = "Static test";
        private static readonly TimeSpan s_defaultUpdateInterval = TimeSpan.FromMinutes(5);

        protected readonly string m_source;
        protected readonly PCPrivateDataSetCache m_pcPrivateDataSetCache;
        protected readonly IChannelDatabase m_channelDatabase;
        protected readonly OffloadOptions m_offloadOptions;
        protected readonly OutingNumber m_outingNumber;
        protected readonly BitField[] m_receptionStatusBitFields;
        protected readonly Action<LoggingStatus> m_updateStatus;
        protected Guid m_setupIdentifier = Guid.Empty;

        private readonly TelemetryOuting m_telemetryOuting;
        private readonly bool m_isTelemetryOuting;
        private readonly object m_threadLock = new object();
        private readonly AutoResetEvent m_updateSignal = new AutoResetEvent(false);
        private readonly ManualResetEvent m_stopSignal = new ManualResetEvent(false);
        private Thread m_thread;
        private DeviceOffloadProperties m_offloadProperties;
        private DeviceInformation m_deviceInformation;
        private ChannelInformationDataSet m_channelInformation;
        private TelemetryChannelsDataSet m_telemetryChannels;
        private EventDecodeDataSet m_eventDecode;
        private byte[] m_blobs;
        private bool m_isStaticTest;

        protected TelemetryConsumer(string source, TelemetryOuting outing, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase,
            OffloadOptions offloadOptions, OutingNumber outingNumber, BitField[] receptionStatusBitFields, Action<LoggingStatus> updateLoggingStatus, bool isTelemetryOuting)
        {
            if (string.IsNullOrEmpty(source))
                throw new ArgumentNullException(nameof(source));

            m_source = source;
            m_telemetryOuting = outing ?? throw new ArgumentNullException(nameof(outing));
            m_pcPrivateDataSetCache = pcPrivateDataSetCache ?? throw new ArgumentNullException(nameof(pcPrivateDataSetCache));
            m_channelDatabase = channelDatabase ?? throw new ArgumentNullException(nameof(channelDatabase));
            m_offloadOptions = offloadOptions ?? throw new ArgumentNullException(nameof(offloadOptions));
            m_outingNumber = outingNumber ?? throw new ArgumentNullException(nameof(outingNumber));
            m_receptionStatusBitFields = receptionStatusBitFields;
            m_updateStatus = updateLoggingStatus ?? (status => { });
            m_isTelemetryOuting = isTelemetryOuting;
            UpdateInterval = s_defaultUpdateInterval;
        }

        #region Properties

        public int SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the device properties written into the outing.
        /// </summary>
        public DeviceOffloadProperties OffloadProperties
        {
            get { return m_offloadProperties; }
            set
            {
                DeviceOffloadProperties oldValue = m_offloadProperties;
                if (oldValue != value)
                {
                    m_offloadProperties = value;
                    OnOffloadPropertiesChanged(oldValue, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets what is known of the device, written into the outing.
        /// </summary>
        public DeviceInformation DeviceInformation
        {
            get { return m_deviceInformation; }
            set
            {
                DeviceInformation oldValue = m_deviceInformation;
                if (oldValue != value)
                {
                    m_deviceInformation = value;
                    OnDeviceInformationChanged(oldValue, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets how often the data is handed over with interval logging.
        /// </summary>
        public TimeSpan UpdateInterval { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the data is handed over at each
        /// <see cref="UpdateInterval"/>, rather than only when asked.
        /// </summary>
        public bool IsIntervalLoggingEnabled { get; set; }

        /// <summary>
        /// Gets the byte order of the device the setup is for.
        /// </summary>
        protected bool IsLittleEndian { get; private set; }

        /// <summary>
        /// Gets the setup information read by <see cref="ExtractPCPrivateData"/>.
        /// </summary>
        protected SetupInformationDataSet SetupInformationDataSet { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the outing's events mark it as a static test.
        /// </summary>
        protected bool IsStaticTest => m_isStaticTest;

        protected abstract TCreator Creator { get; }

        #endregion

        #region Life time

        /// <summary>
        /// Starts consuming the outing for the setup given (which may not be known yet).
        /// </summary>
        public void Start(Guid setupIdentifier)
        {
            if (setupIdentifier != Guid.Empty)
                m_setupIdentifier = setupIdentifier;

            lock (m_threadLock)
            {
                if (m_thread == null)
                {
                    m_stopSignal.Reset();
                    OnStart();
                    m_updateStatus(m_setupIdentifier == Guid.Empty ? LoggingStatus.AwaitingData : LoggingStatus.Starting);
                    m_thread = new Thread(Run) { IsBackground = true, Name = m_source };
                    m_thread.SetApartmentState(ApartmentState.STA);
                    m_thread.Start();
                }
            }
        }

        /// <summary>
        /// Stops consuming; the consumer's thread hands over what it holds before it ends.
        /// </summary>
        public void Stop()
        {
            Thread thread;

            lock (m_threadLock)
            {
                thread = m_thread;
                m_thread = null;
            }

            if (thread != null)
            {
                m_updateStatus(LoggingStatus.Stopping);
                m_stopSignal.Set();

                if (thread != Thread.CurrentThread)
                    thread.Join();

                m_updateStatus(LoggingStatus.Complete);
            }
        }

        /// <summary>
        /// Asks the consumer's thread to hand over the data gathered so far.
        /// </summary>
        public void UpdateData()
        {
            m_updateSignal.Set();
        }

        private void Run()
        {
            WaitHandle[] waitHandles = { m_stopSignal, m_updateSignal };

            while (true)
            {
                TimeSpan timeout = IsIntervalLoggingEnabled ? UpdateInterval : Timeout.InfiniteTimeSpan;
                int index = WaitHandle.WaitAny(waitHandles, timeout);

                if (index == 0)
                    break;

                // The writer is made ready before each hand-over; the sender configures its writer
                // only here.
                if (m_setupIdentifier != Guid.Empty && PrepareWriter(out _))
                {
                    OnUpdateData();
                    m_updateStatus(LoggingStatus.Logging);
                }
            }

            OnStop();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Stop();
        }

        #endregion

        #region Derived consumer

        protected abstract void OnStart();

        protected abstract void OnStop();

        /// <summary>
        /// Hands the data gathered so far to the consumer's writer; runs on the consumer's thread.
        /// </summary>
        protected abstract void OnUpdateData();

        /// <summary>
        /// Makes the writer ready; returns false when it cannot be, with
        /// <paramref name="fatalError"/> set when it never will be.
        /// </summary>
        protected abstract bool PrepareWriter(out bool fatalError);

        protected abstract void OnIsStaticTestChanged();

        protected abstract void AddChannelDefinition(ChannelInformation channelInfo, ChannelDisplayProperties properties, bool isWatch);

        protected abstract void OnAddBlob(string name, Guid type, byte[] data);

        protected virtual void OnOffloadPropertiesChanged(DeviceOffloadProperties oldValue, DeviceOffloadProperties newValue)
        {
        }

        protected virtual void OnDeviceInformationChanged(DeviceInformation oldValue, DeviceInformation newValue)
        {
        }

        #endregion

        #region Setup description

        /// <summary>
        /// Reads the setup's description from its PC private; false when the setup is not known
        /// or not in the cache.
        /// </summary>
        protected bool ExtractPCPrivateData()
        {
            if (m_setupIdentifier == Guid.Empty || !m_pcPrivateDataSetCache.TryOpenDataSetRead(m_setupIdentifier, out Stream stream))
                return false;

            try
            {
                using (IDataSetStore store = DataSetStoreOperations.GetPCPrivateDataSetStore(stream))
                {
                    SetupInformationDataSet = new SetupInformationDataSet(store);
                    IsLittleEndian = SetupInformationDataSet.IsLittleEndian;
                    m_channelInformation = new ChannelInformationDataSet(store);
                    m_telemetryChannels = new TelemetryChannelsDataSet(store);
                    m_eventDecode = store.DataSets.Contains(DataSetNames.EventDecode) ? new EventDecodeDataSet(store) : null;

                    if (store.DataSets.TryGetValue(DataSetStoreOperations.BlobsDataSetName, out Stream blobs))
                    {
                        blobs.Seek(0, SeekOrigin.Begin);
                        using (var copy = new MemoryStream())
                        {
                            blobs.CopyTo(copy);
                            m_blobs = copy.ToArray();
                        }
                    }
                }

                return true;
            }
            catch (IOException e)
            {
                Log.Add(Severity.Error, m_source, "Failed to read setup {0}: {1}", m_setupIdentifier, e.Message);
                return false;
            }
            finally
            {
                stream.Dispose();
            }
        }

        /// <summary>
        /// Adds the groups of the setup's channels to the creator.
        /// </summary>
        protected void SetGroups()
        {
            foreach (string group in m_channelInformation.Groups)
                Creator.AddGroup(group);
        }

        /// <summary>
        /// Adds the groups of the setup's events to the creator.
        /// </summary>
        protected void AddEventDefinitions()
        {
            if (m_eventDecode != null)
            {
                foreach (string group in m_eventDecode.Groups.Except(m_channelInformation.Groups))
                    Creator.AddGroup(group);
            }
        }

        /// <summary>
        /// Describes the outing's channels to the creator: the channels the setup's telemetry
        /// sends, its maths channels and the reception statistics; for a data analysis server
        /// also the setup's other channels, as watch channels; for a data file the time channel.
        /// </summary>
        protected void AddChannelDefinitions(bool createDISCreator)
        {
            IDictionary<string, BitField[]> bitFields = m_telemetryOuting.BitFields;

            foreach (ChannelInformation channel in m_channelInformation.Channels.Values)
            {
                bool isSent = m_telemetryChannels.IsValid && m_telemetryChannels.Contains(channel.Name);
                bool isWatch = !isSent && channel.ChannelType != ChannelType.Math;

                if (!isWatch || createDISCreator)
                    AddChannelDefinition(channel, GetDisplayProperties(channel.Name, channel.Quantity, channel.UserUnit, channel.Description, bitFields), isWatch);
            }

            foreach (IChannelInformation statistic in m_telemetryOuting.StatisticsInformation.Where(s => !string.IsNullOrEmpty(s.Name)))
            {
                var channel = new ChannelInformation(statistic.Name, 0, DataType.F64, statistic.Quantity, statistic.UserUnit, true, false, string.Empty, Enumerable.Empty<string>());
                AddChannelDefinition(channel, GetDisplayProperties(channel.Name, channel.Quantity, channel.UserUnit, string.Empty, bitFields), false);
            }

            if (!createDISCreator)
            {
                var time = new ChannelInformation(Resources.GlobalTimeChannelName, 0, DataType.U32, Quantity.None, string.Empty, true, false, string.Empty, Enumerable.Empty<string>());
                AddChannelDefinition(time, new ChannelDisplayProperties(), false);
            }
        }

        private ChannelDisplayProperties GetDisplayProperties(string name, Quantity quantity, string userUnit, string description, IDictionary<string, BitField[]> bitFields)
        {
            var identifier = quantity == Quantity.None ? new ChannelIdentifier(name, userUnit ?? string.Empty) : new ChannelIdentifier(name, quantity);
            m_channelDatabase.EnsureContains(identifier);
            IChannelDisplayInformation information = m_channelDatabase.GetInformation(identifier);

            var properties = new ChannelDisplayProperties { Description = description ?? string.Empty };
            if (information != null)
            {
                properties.DisplayMin = information.DisplayMinimum;
                properties.DisplayMax = information.DisplayMaximum;
                properties.Autoscale = information.AutoScale;
                properties.DecimalPlaces = information.DecimalPlaces;
                properties.DisplayUnit = information.Unit;
                properties.Color = System.Drawing.Color.FromArgb(information.Color.A, information.Color.R, information.Color.G, information.Color.B);
                if (information.AlarmEnabled)
                {
                    properties.AlarmMin = information.AlarmMinimum;
                    properties.AlarmMax = information.AlarmMaximum;
                }
            }

            if (bitFields.TryGetValue(name, out BitField[] fields))
            {
                foreach (BitField field in fields)
                    properties.BitFields.Add(field);
            }

            return properties;
        }

        /// <summary>
        /// Adds the setup's blobs to the creator.
        /// </summary>
        protected void AddBlobs()
        {
            if (m_blobs == null)
                return;

            using (var reader = new BinaryReader(new MemoryStream(m_blobs, false)))
            {
                reader.ReadInt32();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string name = reader.ReadString();
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    if (data.Length > 0)
                        OnAddBlob(name, Guid.Empty, data);
                }
            }
        }

        /// <summary>
        /// Fills the outing information from the device, its offload properties and the outing.
        /// </summary>
        protected void UpdateOutingInformation(OutingInformation information)
        {
            if (information == null)
                throw new ArgumentNullException(nameof(information));

            DeviceOffloadProperties properties = OffloadProperties;
            DeviceInformation device = DeviceInformation;

            information.IsTelemetryOuting = m_isTelemetryOuting;
            information.StaticTest = m_isStaticTest;
            information.OutingNumber = m_outingNumber.HasBeenDecoded ? m_outingNumber.Number : m_outingNumber.RawNumber;

            if (device != null)
            {
                information.Id = device.Id;
                information.SystemDetails = device.SystemDetails;
            }

            if (properties != null)
            {
                information.Name = properties.Name;
                information.ShortComment = properties.ShortComment;
                information.LongComment = properties.LongComment;
                information.UserComment = properties.UserComment;

                if (!string.IsNullOrEmpty(properties.DeviceCategory))
                    information.DeviceCategory = properties.DeviceCategory;
            }
            else if (SetupInformationDataSet != null && string.IsNullOrEmpty(information.Name))
            {
                information.Name = SetupInformationDataSet.DeviceName;
            }
        }

        /// <summary>
        /// Marks the outing as a static test when one of its events is the setup's event named
        /// "Static test".
        /// </summary>
        protected void OnCheckIsStaticTest(uint eventId)
        {
            if (m_isStaticTest || m_eventDecode == null)
                return;

            // Only the event's name is wanted, so its information is decoded from zeros.
            var information = new ByteReader(new MemoryStream(new byte[m_eventDecode.EventInformationDataSize], false), IsLittleEndian);
            if (m_eventDecode.Decode(eventId, information, out string name, out string message, out byte[] data) && name == s_staticTestEventName)
            {
                m_isStaticTest = true;
                OnIsStaticTestChanged();
            }
        }

        #endregion

        private static class DataSetNames
        {
            public const string EventDecode = "EventDecode";
        }
    }
}
