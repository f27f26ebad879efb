using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry.Service.Data
{
    /// <summary>
    /// Represents a time history of data received over a telemetry link in a telemetry packet.
    /// </summary>
    /// <typeparam name="TData">The type of the data.</typeparam>
    internal abstract class TelemetryChannel<TData> : TelemetryChannel where TData : struct
    {
        /// <summary>
        /// The data buffer.
        /// </summary>
        protected readonly RingBuffer<TData> m_data;

        public TelemetryChannel(DataType dataType, TelemetryLogger logger, TelemetrySender sender,
            TelemetryChannelInformation info, int rate)
            : base(dataType, logger, sender, info, rate)
        {
            var size = DetermineLoggingBufferSize(SampleSize);

            m_data = new RingBuffer<TData>(size);

            m_data.Full += m_data_Full;
        }

        public override Int64 LatestSampleTime
        {
            get
            {
                // This is the time of the last buffered sample. When the buffer is empty it comes
                // out as the block start minus one interval.
                return BlockStartTime + ((m_data.Count - 1) * Interval);
            }
        }

        protected bool LatestSampleContinuous
        {
            get
            {
                // A sample only counts as continuous with the one before it if the block is
                // continuous or it is not the first sample in the buffer.
                return IsContinuous || m_data.Count > 1;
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
            CreateDataBlock();
        }

        public override void ExtractValue(ByteReader reader)
        {
            TData value = reader.Read<TData>();
            SetTypedValue(value);
        }

        /// <see cref="ITelemetryChannel.UpdateValue"/>
        public override void UpdateValue(DateTime time, double value)
        {
            // Ignore this data unless we have a time associated with it
            if (time != DateTime.MinValue)
            {
                // Work out the delta between the data and our last sample
                Int64 timeInPdsEpoch = time.Ticks - Time.PdsEpoch.Ticks;
                // This is the earliest time that counts as a new sample: one interval after the
                // latest one.
                Int64 earliestNewSampleTime = LatestSampleTime + Interval;

                // Samples that arrive earlier than one interval after the latest one are dropped.
                if ((LatestSampleTime == 0) || (timeInPdsEpoch >= earliestNewSampleTime))
                {
                    Int64 missingSamples = (timeInPdsEpoch - LatestSampleTime) / Interval;

                    // A gap of more than two intervals restarts the block at the new time with a
                    // single sample. Smaller gaps are filled by repeating the value.
                    if ((LatestSampleTime == 0) || (missingSamples > 2))
                    {
                        MarkAsDiscontinuous();

                        BlockStartTime = timeInPdsEpoch;
                        missingSamples = 1;
                    }

                    // The value is repeated to fill the missing slots. For example, a delta of 2.5
                    // intervals gives 2 samples.
                    for (Int64 missingSample = 0; missingSample < missingSamples; missingSample++)
                    {
                        // Check if our value is NaN
                        if (!Double.IsNaN(value))
                        {
                            // Values outside the range of TData are recorded as skipped, not
                            // clamped.
                            try
                            {
                                // Get the value as a generic type
                                SetTypedValue((TData)Convert.ChangeType(value, typeof(TData),
                                    CultureInfo.InvariantCulture));
                            }
                            catch (OverflowException)
                            {
                                // Add marker indicating that we have skipped a value
                                SkipValue();
                            }
                        }
                        else
                        {
                            // Add marker indicating that we have skipped a value
                            SkipValue();
                        }
                    }
                }
            }
        }

        private void SetTypedValue(TData value)
        {
            // Add it to our buffer
            m_data.Add(value);

            // Unboxing through object only works because each DataType goes with the matching
            // TData. A mismatch throws InvalidCastException.
            switch (DataType)
            {
                case DataType.U8:
                    RawValue = (byte)(object)value;
                    break;

                case DataType.S8:
                    RawValue = (sbyte)(object)value;
                    break;

                case DataType.U16:
                    RawValue = (ushort)(object)value;
                    break;

                case DataType.S16:
                    RawValue = (short)(object)value;
                    break;

                case DataType.U32:
                    RawValue = (uint)(object)value;
                    break;

                case DataType.S32:
                    RawValue = (int)(object)value;
                    break;

                case DataType.F32:
                    RawValue = (float)(object)value;
                    break;

                case DataType.F64:
                    RawValue = (double)(object)value;
                    break;
            }

            // Check if the sender is set
            if (m_sender != null)
            {
                // Forward the data to the streaming service
                m_sender.AddChannelData(this, LatestSampleTime, LatestSampleContinuous, value);
            }
        }

        protected override void CreateDataBlock()
        {
            int dataCount = m_data.Count;

            // An empty buffer creates no block and leaves the time and continuity unchanged.
            if (dataCount != 0)
            {
                if (IsLogging)
                {
                    SubmitChannelBlockToLogger(OnCreateDataBlock());
                }

                m_data.Clear();

                OnBufferFilled(dataCount);
            }
        }

        protected abstract DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks.ChannelDataBlock OnCreateDataBlock();
    }
}
