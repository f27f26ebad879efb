using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// The PC private data set that describes a setup's telemetry: the channels each telemetry
    /// table sends, in packet order, with their rates; the names of the reception statistics
    /// channels; the event that triggers a logging update; and the port connected PC telemetry is
    /// requested on. A store without the data set gives an instance that is not valid.
    /// </summary>
    public sealed class TelemetryChannelsDataSet
    {
        private const int s_currentVersion = 1;

        private const string s_datasetName = "TelemetryChannels";

        private readonly SortedDictionary<int, List<TableChannel>> m_tables = new SortedDictionary<int, List<TableChannel>>();

        /// <summary>
        /// Creates an empty description to be filled and written with <see cref="CreateDataSet"/>.
        /// </summary>
        public TelemetryChannelsDataSet(Guid setupIdentifier)
        {
            SetupIdentifier = setupIdentifier;
            IsValid = true;
            SetStatisticsChannelNames(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Reads the description from a PC private store.
        /// </summary>
        public TelemetryChannelsDataSet(IDataSetStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            if (store.DataSets.TryGetValue(s_datasetName, out Stream stream))
            {
                stream.Seek(0, SeekOrigin.Begin);
                BinaryReader reader = new BinaryReader(stream);

                int version = reader.ReadInt32();
                if (version > s_currentVersion)
                {
                    throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
                }

                SetupIdentifier = reader.ReadGuid();

                int tableCount = reader.ReadInt32();
                for (int table = 0; table < tableCount; table++)
                {
                    int tableIndex = reader.ReadInt32();
                    int channelCount = reader.ReadInt32();
                    for (int channel = 0; channel < channelCount; channel++)
                    {
                        string name = reader.ReadString();
                        int rate = reader.ReadInt32();
                        bool isExplicitlySent = reader.ReadBoolean();
                        AddChannel(tableIndex, name, rate, isExplicitlySent);
                    }
                }

                SetStatisticsChannelNames(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString());

                HasTelemetryLoggingUpdateTrigger = reader.ReadBoolean();
                TelemetryLoggingUpdateTrigger = reader.ReadUInt32();
                ConnectedPCTelemetryRequestPort = reader.ReadUInt16();
                IsValid = true;
            }
        }

        /// <summary>
        /// Adds a channel at the end of a table's packet order.
        /// </summary>
        public void AddChannel(int tableIndex, string channelName, int rate, bool isExplicitlySent)
        {
            if (string.IsNullOrEmpty(channelName))
            {
                throw new ArgumentNullException("channelName");
            }

            if (!m_tables.TryGetValue(tableIndex, out List<TableChannel> channels))
            {
                channels = new List<TableChannel>();
                m_tables.Add(tableIndex, channels);
            }

            channels.Add(new TableChannel(channelName, rate, isExplicitlySent));
        }

        /// <summary>
        /// Sets the names of the reception statistics channels.
        /// </summary>
        public void SetStatisticsChannelNames(string telemetryCoverage, string numberOfTelemetryPackets, string numberOfBadTelemetryPackets,
            string telemetryReceptionThroughput, string amountOfBadDataReceived, string telemetryReceptionStatus)
        {
            TelemetryCoverage = telemetryCoverage;
            NumberOfTelemetryPackets = numberOfTelemetryPackets;
            NumberOfBadTelemetryPackets = numberOfBadTelemetryPackets;
            TelemetryReceptionThroughput = telemetryReceptionThroughput;
            AmountOfBadDataReceived = amountOfBadDataReceived;
            TelemetryReceptionStatus = telemetryReceptionStatus;
        }

        /// <summary>
        /// Sets the event whose arrival triggers a logging update.
        /// </summary>
        public void SetTelemetryLoggingUpdateTrigger(uint eventId)
        {
            HasTelemetryLoggingUpdateTrigger = true;
            TelemetryLoggingUpdateTrigger = eventId;
        }

        /// <summary>
        /// Adds the data set to a store.
        /// </summary>
        public void CreateDataSet(IDataSetStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            Stream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(s_currentVersion);
            writer.Write(SetupIdentifier);

            writer.Write(m_tables.Count);
            foreach (KeyValuePair<int, List<TableChannel>> table in m_tables)
            {
                writer.Write(table.Key);
                writer.Write(table.Value.Count);
                foreach (TableChannel channel in table.Value)
                {
                    writer.Write(channel.Name);
                    writer.Write(channel.Rate);
                    writer.Write(channel.IsExplicitlySent);
                }
            }

            writer.Write(TelemetryCoverage);
            writer.Write(NumberOfTelemetryPackets);
            writer.Write(NumberOfBadTelemetryPackets);
            writer.Write(TelemetryReceptionThroughput);
            writer.Write(AmountOfBadDataReceived);
            writer.Write(TelemetryReceptionStatus);

            writer.Write(HasTelemetryLoggingUpdateTrigger);
            writer.Write(TelemetryLoggingUpdateTrigger);
            writer.Write(ConnectedPCTelemetryRequestPort);

            stream.Seek(0, SeekOrigin.Begin);
            store.DataSets.Add(s_datasetName, stream);
        }

        /// <summary>
        /// Gets a value indicating whether the store held a telemetry description.
        /// </summary>
        public bool IsValid { get; private set; }

        public Guid SetupIdentifier { get; private set; }

        /// <summary>
        /// Gets the channel names each table sends, in packet order, keyed by table index.
        /// </summary>
        public IDictionary<int, IEnumerable<string>> ChannelsByTable
        {
            get
            {
                return m_tables.ToDictionary(pair => pair.Key, pair => (IEnumerable<string>)pair.Value.Select(channel => channel.Name).ToList());
            }
        }

        /// <summary>
        /// Gets the samples per second a table sends of a channel, or 0 when it does not send it.
        /// </summary>
        public int GetRateForChannel(int tableIndex, string channelName)
        {
            TableChannel channel = Find(tableIndex, channelName);
            return channel == null ? 0 : channel.Rate;
        }

        /// <summary>
        /// Gets a value indicating whether a table sends a (diagnostic) channel because it was
        /// chosen explicitly.
        /// </summary>
        public bool IsChannelExplicitlySent(int tableIndex, string channelName)
        {
            TableChannel channel = Find(tableIndex, channelName);
            return channel != null && channel.IsExplicitlySent;
        }

        /// <summary>
        /// Gets a value indicating whether any table sends the channel.
        /// </summary>
        public bool Contains(string channelName)
        {
            return m_tables.Values.Any(channels => channels.Any(channel => channel.Name == channelName));
        }

        public bool HasTelemetryLoggingUpdateTrigger { get; private set; }

        public uint TelemetryLoggingUpdateTrigger { get; private set; }

        /// <summary>
        /// Gets the device port connected PC telemetry is requested on, 0 when it is not offered.
        /// </summary>
        public ushort ConnectedPCTelemetryRequestPort { get; set; }

        public string TelemetryCoverage { get; private set; }

        public string NumberOfTelemetryPackets { get; private set; }

        public string NumberOfBadTelemetryPackets { get; private set; }

        public string TelemetryReceptionThroughput { get; private set; }

        public string AmountOfBadDataReceived { get; private set; }

        public string TelemetryReceptionStatus { get; private set; }

        private TableChannel Find(int tableIndex, string channelName)
        {
            return m_tables.TryGetValue(tableIndex, out List<TableChannel> channels) ? channels.FirstOrDefault(channel => channel.Name == channelName) : null;
        }

        private sealed class TableChannel
        {
            public TableChannel(string name, int rate, bool isExplicitlySent)
            {
                Name = name;
                Rate = rate;
                IsExplicitlySent = isExplicitlySent;
            }

            public string Name { get; }

            public int Rate { get; }

            public bool IsExplicitlySent { get; }
        }
    }
}
