using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Telemetry.Properties;
using DordaVio.Toolset.Telemetry.Service.Data;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// The reception statistics of a radio (coverage, packets received, bad packets, throughput,
    /// bad data and reception status), offered as watch channels and logged once a second. The
    /// outing runs its own thread, which waits on the signals its decode functions are added for
    /// and performs periodic tasks in between.
    /// </summary>
    public class StatisticsOuting : MarshalByRefObject, IWatchService, IDisposable
    {
        private static readonly TimeSpan s_periodicTaskInterval = TimeSpan.FromMilliseconds(100);

        private readonly object m_statisticsLock = new object();
        private readonly object m_clientsLock = new object();
        private readonly object m_channelsLock = new object();
        private readonly List<IWatchClient> m_clients = new List<IWatchClient>();
        private readonly Dictionary<string, IChannelInformation> m_channels = new Dictionary<string, IChannelInformation>();
        private readonly List<string> m_statisticsChannelNames = new List<string>();
        private readonly Dictionary<string, BitField[]> m_bitFields = new Dictionary<string, BitField[]>();
        private readonly List<WaitHandle> m_waitHandles = new List<WaitHandle>();
        private readonly List<Action> m_decodeFunctions = new List<Action>();
        private readonly ManualResetEvent m_stopSignal = new ManualResetEvent(false);
        private readonly AutoResetEvent m_signalStatisticsData = new AutoResetEvent(false);
        private readonly object m_statisticsDataLock = new object();
        private List<StatisticsData> m_statisticsData = new List<StatisticsData>();
        private readonly Action m_servicesChanged;
        private Thread m_thread;

        private SimpleStatistic m_coverage;
        private SimpleStatistic m_numberOfTelemetryPackets;
        private SimpleStatistic m_numberOfBadTelemetryPackets;
        private SimpleStatistic m_telemetryReceptionThroughput;
        private SimpleStatistic m_amountOfBadDataReceived;
        private SimpleStatistic m_receptionStatus;

        private long m_totalPackets;
        private long m_totalBadPackets;
        private long m_totalBadBytes;
        private long m_bytesThisSecond;

        /// <summary>
        /// For derived outings, which call <see cref="Initialize"/> once constructed.
        /// </summary>
        protected StatisticsOuting()
        {
        }

        internal StatisticsOuting(StatisticsOutingFixedParameters fixedParameters, bool isEnabled, Action servicesChanged)
        {
            IsEnabled = isEnabled;
            m_servicesChanged = servicesChanged;
            Initialize(fixedParameters);
        }

        #region Life time

        /// <summary>
        /// Creates the statistics and starts the outing's thread.
        /// </summary>
        internal void Initialize(StatisticsOutingFixedParameters fixedParameters)
        {
            if (fixedParameters == null)
                throw new ArgumentNullException(nameof(fixedParameters));

            m_coverage = new SimpleStatistic(Quantity.Percentage) { Name = Resources.DefaultTelemetryCoverageName };
            m_numberOfTelemetryPackets = new SimpleStatistic { Name = Resources.DefaultNumberOfTelemetryPacketsName };
            m_numberOfBadTelemetryPackets = new SimpleStatistic { Name = Resources.DefaultNumberOfBadTelemetryPacketsName };
            m_telemetryReceptionThroughput = new SimpleStatistic { Name = Resources.DefaultTelemetryReceptionThroughputName };
            m_amountOfBadDataReceived = new SimpleStatistic { Name = Resources.DefaultAmountOfBadDataReceivedName };
            m_receptionStatus = new SimpleStatistic { Name = Resources.DefaultTelemetryReceptionStatusName };

            TelemetryChannelsDataSet telemetryChannels = fixedParameters.TelemetryChannelsDataSet;
            if (telemetryChannels != null && telemetryChannels.IsValid)
                ConfigureTelemetryStatistics(telemetryChannels, fixedParameters.ReceptionStatusBitFields, null);
            else
            {
                UpdateBitFields(m_receptionStatus.Name, fixedParameters.ReceptionStatusBitFields, null);
                UpdateStatisticsChannels();
            }

            OnInitialize();

            m_thread = new Thread(Run) { IsBackground = true, Name = GetOutingThreadName() };
            m_thread.Start();
        }

        /// <summary>
        /// Adds the outing's decode functions; called before its thread starts.
        /// </summary>
        protected virtual void OnInitialize()
        {
            AddDecodeFunction(m_signalStatisticsData, ProcessStatisticsData);
        }

        protected virtual string GetOutingThreadName() => "Statistics Outing";

        /// <summary>
        /// Runs <paramref name="function"/> on the outing's thread each time
        /// <paramref name="waitHandle"/> is signalled.
        /// </summary>
        protected void AddDecodeFunction(WaitHandle waitHandle, Action function)
        {
            m_waitHandles.Add(waitHandle ?? throw new ArgumentNullException(nameof(waitHandle)));
            m_decodeFunctions.Add(function ?? throw new ArgumentNullException(nameof(function)));
        }

        private void Run()
        {
            WaitHandle[] waitHandles = new WaitHandle[] { m_stopSignal }.Concat(m_waitHandles).ToArray();

            while (true)
            {
                int index = WaitHandle.WaitAny(waitHandles, s_periodicTaskInterval);
                if (index == 0)
                    break;

                if (index != WaitHandle.WaitTimeout)
                    m_decodeFunctions[index - 1]();

                OnPerformPeriodicTasks();
            }

            OnOutingClosing();
        }

        /// <summary>
        /// Called on the outing's thread after each wait.
        /// </summary>
        protected virtual void OnPerformPeriodicTasks()
        {
        }

        /// <summary>
        /// Called on the outing's thread as it stops.
        /// </summary>
        protected virtual void OnOutingClosing()
        {
            ProcessStatisticsData();
        }

        protected bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the outing's thread and waits for it to finish.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                IsDisposed = true;
                m_stopSignal.Set();

                if (m_thread != null && m_thread != Thread.CurrentThread)
                    m_thread.Join();
            }
        }

        #endregion

        #region Statistics

        /// <summary>
        /// Gets or sets a value indicating whether the radio is enabled.
        /// </summary>
        public bool IsEnabled { get; set; }

        private IEnumerable<SimpleStatistic> Statistics => new[] { m_coverage, m_numberOfTelemetryPackets, m_numberOfBadTelemetryPackets, m_telemetryReceptionThroughput, m_amountOfBadDataReceived, m_receptionStatus };

        /// <summary>
        /// Gets the statistics channels, for the channel definitions of logged data.
        /// </summary>
        internal IEnumerable<IChannelInformation> StatisticsInformation
        {
            get
            {
                lock (m_statisticsLock)
                    return Statistics.Select(statistic => statistic.Information).ToList();
            }
        }

        /// <summary>
        /// Gets the bit fields of the outing's bit field channels, keyed by channel name.
        /// </summary>
        public IDictionary<string, BitField[]> BitFields
        {
            get
            {
                lock (m_statisticsLock)
                    return new Dictionary<string, BitField[]>(m_bitFields);
            }
        }

        /// <summary>
        /// Queues the traffic counted in a buffer of radio data, and the radio's status, for the
        /// outing's thread.
        /// </summary>
        internal void AddStatisticsData(int amountOfGoodData, int amountOfBadData, int numberOfGoodPackets, int numberOfBadPackets, int status)
        {
            lock (m_statisticsDataLock)
                m_statisticsData.Add(new StatisticsData(amountOfGoodData, amountOfBadData, numberOfGoodPackets, numberOfBadPackets, status));

            m_signalStatisticsData.Set();
        }

        private void ProcessStatisticsData()
        {
            List<StatisticsData> data;

            lock (m_statisticsDataLock)
            {
                data = m_statisticsData;
                m_statisticsData = new List<StatisticsData>();
            }

            if (!data.Any())
                return;

            lock (m_statisticsLock)
            {
                foreach (StatisticsData item in data)
                {
                    m_totalPackets += item.NumberOfGoodPackets + item.NumberOfBadPackets;
                    m_totalBadPackets += item.NumberOfBadPackets;
                    m_totalBadBytes += item.AmountOfBadData;
                    m_bytesThisSecond += item.AmountOfGoodData;
                }

                m_numberOfTelemetryPackets.SetValue(m_totalPackets);
                m_numberOfBadTelemetryPackets.SetValue(m_totalBadPackets);
                m_amountOfBadDataReceived.SetValue(m_totalBadBytes);
                m_receptionStatus.SetValue(data.Last().Status);

                m_numberOfTelemetryPackets.UpdateClients(false);
                m_numberOfBadTelemetryPackets.UpdateClients(false);
                m_amountOfBadDataReceived.UpdateClients(false);
                m_receptionStatus.UpdateClients(false);
            }
        }

        /// <summary>
        /// Closes a second of telemetry: sets the coverage from the share of the expected data
        /// received and the throughput from the bytes received, and logs every statistic at that
        /// second.
        /// </summary>
        internal void UpdateStatistics(int second, double receipt)
        {
            ProcessStatisticsData();

            lock (m_statisticsLock)
            {
                m_coverage.SetValue(receipt * 100.0);
                m_telemetryReceptionThroughput.SetValue(m_bytesThisSecond);
                m_bytesThisSecond = 0;

                foreach (SimpleStatistic statistic in Statistics)
                {
                    statistic.SetSampleTime(second);
                    statistic.UpdateClients(true);
                }
            }
        }

        /// <summary>
        /// Names the statistics as the setup's telemetry description does and takes the bit
        /// fields of the setup's channels.
        /// </summary>
        internal void ConfigureTelemetryStatistics(TelemetryChannelsDataSet telemetryChannels, BitField[] receptionStatusBitFields, IDictionary<string, BitField[]> bitFields)
        {
            if (telemetryChannels == null)
                throw new ArgumentNullException(nameof(telemetryChannels));

            lock (m_statisticsLock)
            {
                m_coverage.Name = telemetryChannels.TelemetryCoverage;
                m_numberOfTelemetryPackets.Name = telemetryChannels.NumberOfTelemetryPackets;
                m_numberOfBadTelemetryPackets.Name = telemetryChannels.NumberOfBadTelemetryPackets;
                m_telemetryReceptionThroughput.Name = telemetryChannels.TelemetryReceptionThroughput;
                m_amountOfBadDataReceived.Name = telemetryChannels.AmountOfBadDataReceived;
                m_receptionStatus.Name = telemetryChannels.TelemetryReceptionStatus;
            }

            UpdateBitFields(telemetryChannels.TelemetryReceptionStatus, receptionStatusBitFields, bitFields);
            UpdateStatisticsChannels();

            if (m_thread != null)
                UpdateServices();
        }

        /// <summary>
        /// Takes the bit fields of the setup's channels and of the reception status channel.
        /// </summary>
        protected void UpdateBitFields(string receptionStatusName, BitField[] receptionStatusBitFields, IDictionary<string, BitField[]> bitFields)
        {
            lock (m_statisticsLock)
            {
                if (bitFields != null)
                {
                    foreach (KeyValuePair<string, BitField[]> pair in bitFields)
                        m_bitFields[pair.Key] = pair.Value;
                }

                if (!string.IsNullOrEmpty(receptionStatusName) && receptionStatusBitFields != null)
                    m_bitFields[receptionStatusName] = receptionStatusBitFields;
            }
        }

        /// <summary>
        /// Starts a new block of logged statistics at an event.
        /// </summary>
        protected void BeginNewCoverageRegion(long pdsTime)
        {
            lock (m_statisticsLock)
            {
                foreach (SimpleStatistic statistic in Statistics)
                    statistic.UpdateLogging();
            }
        }

        private void UpdateStatisticsChannels()
        {
            List<IChannelInformation> statistics = StatisticsInformation.ToList();

            lock (m_channelsLock)
            {
                foreach (string name in m_statisticsChannelNames)
                    m_channels.Remove(name);

                m_statisticsChannelNames.Clear();
                foreach (IChannelInformation statistic in statistics.Where(s => !string.IsNullOrEmpty(s.Name)))
                {
                    m_channels[statistic.Name] = statistic;
                    m_statisticsChannelNames.Add(statistic.Name);
                }
            }

            foreach (IWatchClient client in GetClients())
                ConnectClientToSource(client);
        }

        #endregion

        #region Logging

        protected virtual void StartLogging()
        {
            lock (m_statisticsLock)
            {
                foreach (SimpleStatistic statistic in Statistics)
                    statistic.StartLogging();
            }
        }

        protected virtual void StopLogging()
        {
            lock (m_statisticsLock)
            {
                foreach (SimpleStatistic statistic in Statistics)
                    statistic.StopLogging();
            }
        }

        protected virtual void UpdateLoggedData()
        {
            lock (m_statisticsLock)
            {
                foreach (SimpleStatistic statistic in Statistics)
                    statistic.UpdateLogging();
            }
        }

        internal virtual void SetTelemetryLogger(TelemetryLogger logger)
        {
            lock (m_statisticsLock)
            {
                foreach (SimpleStatistic statistic in Statistics)
                    statistic.SetTelemetryLogger(logger);
            }
        }

        internal virtual void SetTelemetrySender(TelemetrySender sender)
        {
            lock (m_statisticsLock)
            {
                foreach (SimpleStatistic statistic in Statistics)
                    statistic.SetTelemetrySender(sender);
            }
        }

        internal virtual void ResetDataAnalysisIds()
        {
            lock (m_statisticsLock)
            {
                foreach (SimpleStatistic statistic in Statistics)
                    statistic.ResetDataAnalysisId();
            }
        }

        #endregion

        #region Services

        /// <summary>
        /// Tells the radio that the services the outing offers have changed.
        /// </summary>
        protected virtual void UpdateServices()
        {
            m_servicesChanged?.Invoke();
        }

        /// <summary>
        /// Adds channels to those the outing offers, and removes others; subscribed clients of
        /// those channels are connected or disconnected.
        /// </summary>
        protected void ChangeChannels(IDictionary<string, IChannelInformation> addedChannels, IEnumerable<string> removedChannels)
        {
            if (addedChannels == null)
                throw new ArgumentNullException(nameof(addedChannels));

            if (removedChannels == null)
                throw new ArgumentNullException(nameof(removedChannels));

            List<string> removed = removedChannels.ToList();

            lock (m_channelsLock)
            {
                foreach (string name in removed)
                    m_channels.Remove(name);

                foreach (KeyValuePair<string, IChannelInformation> pair in addedChannels)
                    m_channels[pair.Key] = pair.Value;
            }

            foreach (IWatchClient client in GetClients())
            {
                if (removed.Contains(client.ChannelName))
                    DisconnectClientFromSource(client);
                else if (addedChannels.ContainsKey(client.ChannelName))
                    ConnectClientToSource(client);
            }
        }

        /// <summary>
        /// Connects a subscribed client to the source of its channel, when the outing has it.
        /// </summary>
        protected virtual void ConnectClientToSource(IWatchClient client)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            lock (m_statisticsLock)
            {
                foreach (SimpleStatistic statistic in Statistics.Where(s => s.Name == client.ChannelName))
                    statistic.AddClient(client);
            }
        }

        protected virtual void DisconnectClientFromSource(IWatchClient client)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            lock (m_statisticsLock)
            {
                foreach (SimpleStatistic statistic in Statistics)
                    statistic.RemoveClient(client);
            }
        }

        private List<IWatchClient> GetClients()
        {
            lock (m_clientsLock)
                return new List<IWatchClient>(m_clients);
        }

        public void Subscribe(IEnumerable<IWatchClient> clients)
        {
            if (clients == null)
                throw new ArgumentNullException(nameof(clients));

            foreach (IWatchClient client in clients.ToList())
            {
                lock (m_clientsLock)
                    m_clients.Add(client);

                ConnectClientToSource(client);
            }
        }

        public void Unsubscribe(IEnumerable<IWatchClient> clients)
        {
            if (clients == null)
                throw new ArgumentNullException(nameof(clients));

            foreach (IWatchClient client in clients.ToList())
            {
                bool removed;
                lock (m_clientsLock)
                    removed = m_clients.Remove(client);

                if (removed)
                    DisconnectClientFromSource(client);
            }
        }

        public IDictionary<string, IChannelInformation> AvailableChannels
        {
            get
            {
                lock (m_channelsLock)
                    return new ReadOnlyDictionary<string, IChannelInformation>(new Dictionary<string, IChannelInformation>(m_channels));
            }
        }

        /// <summary>
        /// Telemetry names no channels by their common role.
        /// </summary>
        public string GetCommonChannelName(CommonChannel commonChannel) => null;

        /// <summary>
        /// Subscription changes take effect at once, so the scope has nothing to complete.
        /// </summary>
        public IDisposable GetChangeScope() => new ChangeScope();

        public ILease GetLifetimeServiceAsILease() => GetLifetimeService() as ILease;

        private sealed class ChangeScope : IDisposable
        {
            public void Dispose()
            {
            }
        }

        #endregion
    }
}
