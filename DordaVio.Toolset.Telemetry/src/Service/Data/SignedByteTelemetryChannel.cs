using System.Linq;
using System.Runtime.CompilerServices;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Telemetry.Properties;
using DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks;

namespace DordaVio.Toolset.Telemetry.Service.Data
{
    /// <summary>
    /// Represents a time history of signed bytes received over a telemetry link in a telemetry packet.
    /// </summary>
    internal sealed class SignedByteTelemetryChannel : TelemetryChannel<sbyte>
    {
        /// <summary>
        /// Each sample is one byte, so the ring buffer holds at most 65536 samples, or 100 seconds
        /// at the given rate if that is fewer.
        /// </summary>
        public SignedByteTelemetryChannel(TelemetryLogger logger, TelemetrySender sender, TelemetryChannelInformation info, int rate)
            : base(DataType.S8, logger, sender, info, rate)
        {
        }

        protected override ChannelDataBlock OnCreateDataBlock()
        {
            // The samples are copied into a new array here, because the caller clears the ring
            // buffer straight after this block is built.
            return new SignedByteChannelDataBlock(Information.Name, BlockStartTime, Interval, IsContinuous, m_data.ToArray());
        }
    }
}
