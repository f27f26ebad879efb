/*
 * Base for channels that keep a latest value, pass it to watch clients and telltales, and cut
 * buffered samples into blocks for a logger. Timing is kept in ticks: Interval is the sample
 * spacing derived from the rate, and BlockStartTime is the time of the first sample in the current
 * block. BlockStartTime moves forward as blocks are flushed or samples are skipped. Subclasses own
 * the sample buffer and implement CreateDataBlock and LatestSampleTime. Skipping, discontinuity
 * marking and both logging toggles call CreateDataBlock first, so the open block is closed before
 * continuity or logging state changes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks;
using DataType = DordaVio.Toolset.DataType;

namespace DordaVio.Toolset.Telemetry.Service.Data
{
    [DebuggerDisplay("{Name}")]
    internal abstract class TelemetryChannel : ITelemetryChannel, ITimestampedWatchClient
    {
        private TelemetryLogger m_logger;

        protected TelemetrySender m_sender;

        /// <summary>
        /// Contains the channel information.
        /// </summary>
        private readonly TelemetryChannelInformation m_info;

        /// <summary>
        /// Determines if this channel has been normalized or not.
        /// </summary>
        private readonly bool m_isNormalized;

        /// <summary>
        /// Normalization gain value.
        /// </summary>
        private readonly double m_normalizationGain;

        /// <summary>
        /// Normalization offset value.
        /// </summary>
        private readonly double m_normalizationOffset;

        private readonly int m_rate;

        private double m_value = Double.NaN;

        /// <summary>
        /// Clients whose Client is a Telltale go into m_telltales and all others go here;
        /// UpdateClients feeds both.
        /// </summary>
        private ThreadSafeUniqueCollection<MultiTelemetryChannelClient> m_clients = new ThreadSafeUniqueCollection<MultiTelemetryChannelClient>();

        private ThreadSafeUniqueCollection<MultiTelemetryChannelClient> m_telltales = new ThreadSafeUniqueCollection<MultiTelemetryChannelClient>();

        protected TelemetryChannel(DataType dataType, TelemetryLogger logger, TelemetrySender sender,
            TelemetryChannelInformation info, int rate)
        {
            m_logger = logger;
            m_sender = sender;
            m_info = info;
            m_rate = rate;
            // Ticks per sample by integer division, so rate 100 gives 100000 ticks (10 ms) and
            // rate 3 gives 3333333.
            Interval = TimeSpan.TicksPerSecond / rate;
            DataType = dataType;

            // Initialize
            m_isNormalized = m_info.ChannelInformation.ChannelType == DordaVio.Toolset.DataSets.ChannelType.Normalized;
            m_normalizationGain = m_info.ChannelInformation.NormalizationGain;
            m_normalizationOffset = m_info.ChannelInformation.NormalizationOffset;

            // Create data analysis ID
            DataAnalysisId = UInt16.MaxValue;
        }

        #region ITelemetryChannel

        /// <see cref="ITelemetryChannel.DataType"/>
        public DataType DataType { get; private set; }

        /// <see cref="ITelemetryChannel.Information"/>
        public IChannelInformation Information
        {
            get
            {
                return m_info;
            }
        }

        /// <see cref="ITelemetryChannel.SampleSize"/>
        public int SampleSize
        {
            get
            {
                return DataType.Size();
            }
        }

        /// <see cref="ITelemetryChannel.Interval"/>
        public Int64 Interval { get; private set; }

        public int Id
        {
            get
            {
                return m_info.ChannelInformation.Id;
            }
        }

        public ushort DataAnalysisId { get; set; }

        internal void ResetDataAnalysisId()
        {
            DataAnalysisId = UInt16.MaxValue;
        }

        public string Name
        {
            get { return m_info.Name; }
        }

        public string ChannelName
        {
            get
            {
                return m_info.Name;
            }
        }

        protected bool IsLogging { get; private set; }

        protected Int64 BlockStartTime { get; set; }

        protected bool IsContinuous { get; private set; }

        public double NormalizedValue
        {
            get
            {
                double value = RawValue;

                // Normalization applies only to normalized channels and never to NaN, so a
                // timed-out channel stays NaN; raw 10 with gain 0.5 and offset 2 gives 7.
                if (m_isNormalized && !Double.IsNaN(value))
                {
                    value = (value * m_normalizationGain) + m_normalizationOffset;
                }

                return value;
            }
        }

        protected double RawValue
        {
            get { return m_value; }

            set
            {
                if (value != m_value)
                {
                    m_value = value;
                }
            }
        }

        public DateTime LatestTime
        {
            get
            {
                return Time.PdsEpoch.AddTicks(LatestSampleTime);
            }
        }

        /// <see cref="ITelemetryChannel.SetTelemetrySender"/>
        public void SetTelemetrySender(TelemetrySender sender)
        {
            m_sender = sender;
        }

        /// <see cref="ITelemetryChannel.SetTelemetryLogger"/>
        public void SetTelemetryLogger(TelemetryLogger logger)
        {
            m_logger = logger;
        }

        /// <see cref="ITelemetryChannel.ExtractValue"/>
        public abstract void ExtractValue(ByteReader reader);

        #endregion

        #region IWatchClient

        public void UpdateValue(double value)
        {
            // Untimed updates are rejected; values must come through the timestamped UpdateValue
            // overload.
            throw new InvalidOperationException("This method should not be called as we support ITimestampedWatchClient");
        }

        #endregion

        public abstract Int64 LatestSampleTime { get; }

        public abstract void UpdateValue(DateTime time, double value);

        public void SkipValue()
        {
            // While BlockStartTime is still zero the skip is ignored; otherwise buffered samples
            // are flushed, which moves the start past them, and one more Interval is added to
            // leave a one-sample gap.
            if (BlockStartTime != 0)
            {
                MarkAsDiscontinuous();

                BlockStartTime += Interval;
            }
        }

        public void SetBlockStartTimeInSeconds(double seconds)
        {
            BlockStartTime = (long)(TimeSpan.TicksPerSecond * seconds);
        }

        protected void OnBufferFilled(int sampleCount)
        {
            // The next block starts right after the flushed samples; 50 samples at 100000 ticks
            // move the start by 5000000.
            IsContinuous = true;
            BlockStartTime += Interval * sampleCount;
        }

        public void TimeOut()
        {
            RawValue = Double.NaN;
            UpdateClients();
        }

        public void UpdateLogging()
        {
            CreateDataBlock();
        }

        public void MarkAsDiscontinuous()
        {
            // Flush first: CreateDataBlock sets IsContinuous to true through OnBufferFilled, so
            // clearing it afterwards marks the next block, not the flushed one, as discontinuous.
            // TimeOut then pushes NaN to clients.
            CreateDataBlock();
            IsContinuous = false;
            TimeOut();
        }

        public void UpdateClients()
        {
            var hasValue = false;
            var normalizedValue = 0.0;
            // One timestamp and one normalized value are shared by all clients and telltales; the
            // value is computed at most once, and only if some client is registered.
            var time = LatestTime;

            if (m_clients.Any())
            {
                hasValue = true;
                normalizedValue = NormalizedValue;
                foreach (var client in m_clients)
                {
                    client.UpdateValue(time, normalizedValue);
                }
            }

            if (m_telltales.Any())
            {
                if (!hasValue)
                {
                    hasValue = true;
                    normalizedValue = NormalizedValue;
                }

                foreach (var clientTelltale in m_telltales)
                {
                    clientTelltale.UpdateValue(time, normalizedValue);
                }
            }
        }

        public void AddClient(MultiTelemetryChannelClient client)
        {
            if (client.Client is Telltale)
            {
                m_telltales.Add(client);
            }
            else
            {
                m_clients.Add(client);
            }

            // Registers this channel in the client's own channel list; RemoveClient takes it out
            // again.
            client.Channels.Add(this);

            // A new client receives the current value at once, unless none has arrived yet or the
            // channel has timed out.
            if (!Double.IsNaN(NormalizedValue))
            {
                client.UpdateValue(LatestTime, NormalizedValue);
            }
        }

        public void RemoveClient(MultiTelemetryChannelClient client)
        {
            if (client.Client is Telltale)
            {
                m_telltales.Remove(client);
            }
            else
            {
                m_clients.Remove(client);
            }

            client.Channels.Remove(this);
        }

        public void StartLogging()
        {
            // If logging was off, samples already buffered are flushed without being submitted, so
            // the first logged block holds only new samples.
            CreateDataBlock();
            IsLogging = true;
        }

        public void StopLogging()
        {
            CreateDataBlock();
            IsLogging = false;
        }

        protected int DetermineLoggingBufferSize(int dataSize)
        {
            // The buffer holds at most 65536 bytes or 100 seconds of samples, whichever is fewer:
            // 8-byte samples at rate 1000 give min(8192, 100000) = 8192, and at rate 10 give 1000.
            int maxMessageSize = 256;
            int maxSecondsToBuffer = 100;

            int maxSize = maxMessageSize * 256;
            int sizeAllowed = maxSecondsToBuffer * m_rate;

            return Math.Min(maxSize / dataSize, sizeAllowed);
        }

        protected abstract void CreateDataBlock();

        protected void SubmitChannelBlockToLogger(ChannelDataBlock block)
        {
            // Check that we have a valid logger
            if (m_logger != null)
            {
                m_logger.AddChannelBlockData(block);
            }
        }
    }
}
