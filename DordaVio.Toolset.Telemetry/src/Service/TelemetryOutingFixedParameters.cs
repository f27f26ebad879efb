using DordaVio.Toolset.Offload;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Fixed Parameters for Telemetry Outings
    /// </summary>
    internal sealed class TelemetryOutingFixedParameters : StatisticsOutingFixedParameters
    {
        /// <summary>
        /// Gets or sets the <see cref="PCPrivateDataSetCache"/> to use for the <see cref="TelemetryOuting"/>.
        /// </summary>
        public PCPrivateDataSetCache PCPrivateDataSetCache { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="OffloadOptions"/> to use for the <see cref="TelemetryOuting" />.
        /// </summary>
        public OffloadOptions OffloadOptions { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="TelemetryOptions" /> to use for the <see cref="TelemetryOuting"/>.
        /// </summary>
        public TelemetryOptions TelemetryOptions { get; set; }
    }
}
