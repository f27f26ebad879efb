using System;
using System.Runtime.Remoting.Lifetime;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Telemetry.Properties;
using DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks;

namespace DordaVio.Toolset.Telemetry.Service.Data
{
    /// <summary>
    /// Represents a simple locally-created or locally-calculated statistic.
    /// </summary>
    internal abstract class Statistic : ITelemetryChannel
    {
        #region Constants

        /// <summary>
        /// This is one second in 100 ns ticks, so a statistic holds exactly one sample for each
        /// second.
        /// </summary>
        private const Int64 s_interval = 10000000L;

        /// <summary>
        /// With one sample per second, the buffer fills after 100 seconds and raises its Full
        /// event.
        /// </summary>
        private const int s_secondsToBuffer = 100;

        #endregion

        #region Fields

        /// <summary>
        /// The data buffer.
        /// </summary>
        private readonly RingBuffer<double> m_data;

        private string m_name;

        private ThreadSafeUniqueCollection<IWatchClient> m_clients = new ThreadSafeUniqueCollection<IWatchClient>();

        private ThreadSafeUniqueCollection<ITimestampedWatchClient> m_timestampedClients = new ThreadSafeUniqueCollection<ITimestampedWatchClient>();

        private TelemetryLogger m_logger;

        private TelemetrySender m_sender;

        private bool m_isLogging;

        private bool m_isContinuous;

        /// <summary>
        /// Int64.MinValue means no sample time has been received yet.
        /// </summary>
        private long m_expectedBlockEndTimeFromSampleTime = Int64.MinValue;

        /// <summary>
        /// Int64.MinValue means no sample time has been set yet; while it holds, AddLoggedValue
        /// drops values and timestamped clients are not updated.
        /// </summary>
        private long m_blockStartTime = Int64.MinValue;

        /// <summary>
        /// This is set when the buffered data runs past the latest sample time; the next logged
        /// value then cuts the buffer back to line up.
        /// </summary>
        private bool m_waitingForCatchup;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Statistic"/> class.
        /// </summary>
        /// <param name="quantity">The quantity.</param>
        /// <exception cref="ArgumentNullException">
        /// If the quantity is null.
        /// </exception>
        protected Statistic(Quantity quantity)
            : this()
        {
            // Create the information
            Information = new StatisticInformation(this, quantity, String.Empty);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Statistic"/> class.
        /// </summary>
        /// <param name="userUnit">The unit.</param>
        /// <exception cref="ArgumentNullException">
        /// If the unit is null.
        /// </exception>
        protected Statistic(string userUnit)
            : this()
        {
            // Create the information.
            Information = new StatisticInformation(this, Quantity.Dimensionless, userUnit);
        }

        /// <summary>
        /// Prevents a default instance of the <see cref="Statistic"/> class from being created.
        /// </summary>
        private Statistic()
        {
            // Create data buffer
            m_data = new RingBuffer<double>(s_secondsToBuffer);
            // The Full event drives block creation and time accounting; see m_data_Full.
            m_data.Full += m_data_Full;
            Value = Double.NaN;
            // UInt16.MaxValue stands for no data analysis ID being assigned.
            DataAnalysisId = UInt16.MaxValue;
        }

        #endregion

        public abstract void SetValue(double value);

        protected abstract void OnNewLoggingValue(double value);

        public string Name
        {
            get
            {
                return m_name;
            }

            set
            {
                // Setting a null or empty name flushes any pending block under the old name, shows
                // NaN to clients and removes all of them.
                if (value != m_name)
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        Clear();
                    }

                    m_name = value;
                }
            }
        }

        /// <see cref="ITelemetryChannel.Information"/>
        public IChannelInformation Information { get; private set; }

        public double Value { get; protected set; }

        public ushort DataAnalysisId { get; set; }

        internal void ResetDataAnalysisId()
        {
            DataAnalysisId = UInt16.MaxValue;
        }

        /// <see cref="ITelemetryChannel.Interval"/>
        public Int64 Interval
        {
            get
            {
                return s_interval;
            }
        }

        /// <see cref="ITelemetryChannel.DataType"/>
        public DataType DataType
        {
            get { return DataType.F64; }
        }

        protected void AddLoggedValue(double value)
        {
            if (m_blockStartTime != Int64.MinValue)
            {
                if (m_waitingForCatchup)
                {
                    // This is the number of samples that fit between the block start and the
                    // latest sample time. For example, an end of 5 s and a start of 2 s give 3.
                    int missingSamples = (int)((m_expectedBlockEndTimeFromSampleTime - m_blockStartTime) / s_interval);

                    if (missingSamples < m_data.Count)
                    {
                        // When the sample time comes before the block start, none of the buffered
                        // samples can be kept.
                        if (missingSamples < 0)
                        {
                            m_data.Clear();
                        }
                        else
                        {
                            // Samples past the sample time are dropped so the next value lines up
                            // with it.
                            m_data.Count = missingSamples;
                        }
                    }

                    m_waitingForCatchup = false;
                }

                m_data.Add(value);

                if (m_sender != null)
                {
                    // The timestamp is the block start plus the count after the add, so the first
                    // value in a block is stamped one interval after the start.
                    m_sender.AddChannelData(this, m_blockStartTime + (m_data.Count * s_interval), m_isContinuous, value);
                }
            }
        }

        /// <summary>
        /// Update any telemetry clients listening to this statistic.
        /// </summary>
        /// <param name="logValueChange">true to log the change in the value.</param>
        public void UpdateClients(bool logValueChange)
        {
            var valueForClients = GetValueForClients();

            if (m_blockStartTime != Int64.MinValue)
            {
                // This matches the timestamp AddLoggedValue gives to the most recent value.
                var timestamp = Time.PdsEpoch.AddTicks(m_blockStartTime + (m_data.Count * s_interval));
                foreach (var client in m_timestampedClients)
                {
                    client.UpdateValue(timestamp, valueForClients);
                }
            }

            foreach (var client in m_clients)
            {
                client.UpdateValue(valueForClients);
            }

            if (logValueChange)
            {
                // The stored Value is logged, not the client value, which a subclass may change.
                OnNewLoggingValue(Value);
            }
        }

        protected virtual double GetValueForClients()
        {
            return Value;
        }

        public void AddClient(IWatchClient client)
        {
            // A client that supports timestamps is only put in the timestamped set, so it never
            // receives the untimed update.
            var timestampedClient = client as ITimestampedWatchClient;
            
            if (timestampedClient != null)
            {
                m_timestampedClients.Add(timestampedClient);
            }
            else
            {
                m_clients.Add(client);
            }
        }

        public void RemoveClient(IWatchClient client)
        {
            var timestampedClient = client as ITimestampedWatchClient;

            if (timestampedClient != null)
            {
                m_timestampedClients.Remove(timestampedClient);
            }
            else
            {
                m_clients.Remove(client);
            }
        }

        private void Clear()
        {
            Value = Double.NaN;
            UpdateClients(false);
            // The pending samples are flushed before the clients are dropped, so logging keeps the
            // data gathered under the old name.
            CreateDataBlock();
            m_clients.Clear();
            m_timestampedClients.Clear();
        }

        /// <see cref="ITelemetryChannel.SetTelemetryLogger"/>
        public void SetTelemetryLogger(TelemetryLogger logger)
        {
            m_logger = logger;
        }

        /// <see cref="ITelemetryChannel.SetTelemetrySender"/>
        public void SetTelemetrySender(TelemetrySender sender)
        {
            m_sender = sender;
        }

        /// <see cref="ITelemetryChannel.SetSampleTime"/>
        public void SetSampleTime(int seconds)
        {
            // The new sample time in ticks. For example, 7 s gives 70,000,000.
            Int64 newExpectedBlockEndTimeFromSampleTime = seconds * s_interval;
            Int64 bufferSize = m_data.Count * s_interval;
            Int64 newExpectedBlockEndTime = bufferSize + m_blockStartTime;

            // When the buffer ends before the sample time, the start is moved forward so the
            // buffer ends exactly at it. The gap makes the data discontinuous.
            if (newExpectedBlockEndTime < newExpectedBlockEndTimeFromSampleTime)
            {
                m_blockStartTime = newExpectedBlockEndTimeFromSampleTime - bufferSize;
                m_isContinuous = false;
                m_waitingForCatchup = false;
            }
            else if (newExpectedBlockEndTime > newExpectedBlockEndTimeFromSampleTime)
            {
                // When the buffer runs past the sample time, it is cut back on the next logged
                // value and not here.
                m_waitingForCatchup = true;
            }
            else
            {
                m_waitingForCatchup = false;
            }

            m_expectedBlockEndTimeFromSampleTime = newExpectedBlockEndTimeFromSampleTime;
        }

        /// <summary>
        /// Handles the condition when the buffer has been filled in its entirety.
        /// </summary>
        /// <param name="sampleCount">The number of samples successfully decoded.</param>
        private void OnBufferFilled(int sampleCount)
        {
            m_isContinuous = true;
            // The next block starts right after the samples just flushed. For example, 100 samples
            // move it 100 seconds.
            m_blockStartTime += sampleCount * s_interval;
        }

        /// <see cref="ITelemetryChannel.UpdateLogging"/>
        public void UpdateLogging()
        {
            CreateDataBlock();
        }

        /// <see cref="ITelemetryChannel.StartLogging"/>
        public void StartLogging()
        {
            CreateDataBlock();
            m_isLogging = true;
            OnStartLogging();
        }

        protected virtual void OnStartLogging()
        {
        }

        /// <see cref="ITelemetryChannel.StopLogging"/>
        public void StopLogging()
        {
            CreateDataBlock();
            m_isLogging = false;
            OnStopLogging();
        }

        protected virtual void OnStopLogging()
        {
        }

        /// <summary>
        /// Submit the channel block to the data logger.
        /// </summary>
        /// <param name="block">The new information block recently created.</param>
        private void SubmitChannelBlockToLogger(ChannelDataBlock block)
        {
            m_logger.AddChannelBlockData(block);
        }

        /// <summary>
        /// Create a datablock out of logged samples.
        /// </summary>
        private void CreateDataBlock()
        {
            int dataCount = m_data.Count;

            if (dataCount != 0)
            {
                if (m_isLogging)
                {
                    // The block is only passed to the logger while logging is on, but the buffer
                    // is still cleared and the time moved forward either way.
                    SubmitChannelBlockToLogger(new DoubleChannelDataBlock(Name, m_blockStartTime, s_interval, m_isContinuous, m_data.ToArray()));
                }

                m_data.Clear();

                OnBufferFilled(dataCount);
            }
        }

        /// <summary>
        /// Extracts the data that has been logged for this channel and
        /// resets the logged data to empty.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event args.</param>
        private void m_data_Full(object sender, EventArgs e)
        {
            // Check if we are continuous
            if (m_isContinuous)
            {
                // Create a new data block
                UpdateLogging();
            }
            else
            {
                // Discard through accounting only
                m_blockStartTime += s_interval;
            }
        }

        /// <summary>
        /// Represents some information on a <see cref="Statistic"/>.
        /// </summary>
        [Serializable]
        private sealed class StatisticInformation : MarshalByRefObject, IChannelInformation
        {
            #region Fields

            /// <summary>
            /// The <see cref="Statistic"/> for this information.
            /// </summary>
            private readonly Statistic m_statistic;

            #endregion

            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="StatisticInformation"/> class.
            /// </summary>
            /// <param name="statistic">The <see cref="Statistic"/>.</param>
            /// <param name="quantity">The quantity.</param>
            /// <param name="userUnit">The unit.</param>
            public StatisticInformation(Statistic statistic, Quantity quantity, string userUnit)
            {
                m_statistic = statistic;
                Quantity = quantity;
                UserUnit = userUnit;
            }

            #endregion

            #region Properties

            /// <summary>
            /// Gets the name.
            /// </summary>
            /// <value>The name.</value>
            public string Name
            {
                get
                {
                    return m_statistic.Name;
                }
            }

            /// <summary>
            /// Gets the quantity.
            /// </summary>
            /// <value>The quantity.</value>
            public Quantity Quantity { get; private set; }

            /// <summary>
            /// Gets the user unit.
            /// </summary>
            /// <value>The user unit.</value>
            public string UserUnit { get; private set; }

            /// <summary>
            /// Gets a value indicating whether this channel is a diagnostic channel.
            /// </summary>
            /// <value><c>true</c> if this channel is a diagnostic channel; otherwise, <c>false</c>.</value>
            /// <returns><see cref="IChannelInformation.IsDiagnostic"/></returns>
            public bool IsDiagnostic
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// Gets a value indicating whether this channel is hidden.
            /// </summary>
            /// <value><c>true</c> if this channel is hidden; otherwise, <c>false</c>.</value>
            /// <returns><see cref="IChannelInformation.IsHidden"/></returns>
            public bool IsHidden
            {
                get
                {
                    return false;
                }
            }

            #endregion

            #region IChannelInformation Methods

            public ILease GetLifetimeServiceAsILease()
            {
                // Returns null when the lifetime service is not an ILease.
                return this.GetLifetimeService() as ILease;
            }

            #endregion IChannelInformation Methods
        }
    }
}
