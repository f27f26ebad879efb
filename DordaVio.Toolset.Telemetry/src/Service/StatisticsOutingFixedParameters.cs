using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.PropertyDatabases;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Parameters that stay fixed for the life of a <see cref="StatisticsOuting"/>.
    /// </summary>
    internal class StatisticsOutingFixedParameters
    {
        /// <summary>
        /// Gets or sets the channel database the outing's channels are described by.
        /// </summary>
        public IChannelDatabase ChannelDatabase { get; set; }

        /// <summary>
        /// Gets or sets the bit fields of the reception status statistic.
        /// </summary>
        public BitField[] ReceptionStatusBitFields { get; set; }

        /// <summary>
        /// Gets or sets the telemetry description whose statistics channel names the outing uses,
        /// when the radio has one.
        /// </summary>
        public TelemetryChannelsDataSet TelemetryChannelsDataSet { get; set; }
    }
}
