using System;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Radio Parameters for Telemetry Outings
    /// </summary>
    internal sealed class TelemetryOutingRadioParameters
    {
        /// <summary>
        /// Gets or sets the <see cref="RadioDecodeEngine"/> instance to use for the <see cref="TelemetryOuting"/>.
        /// </summary>
        public RadioDecodeEngine Radio { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="Action"/> to call when the <see cref="TelemetryOuting"/> is connected.
        /// </summary>
        public Action OnConnected { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="Action"/> to call when the <see cref="TelemetryOuting"/> is disconnected.
        /// </summary>
        public Action OnDisconnected { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="Action"/> to call when the <see cref="TelemetryOuting"/> logging status updates.
        /// </summary>
        public Action<LoggingStatus> UpdateLoggingStatus { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="Action"/> to call when logging file name updates for the <see cref="TelemetryOuting"/>.
        /// </summary>
        public Action<string> UpdateLoggingFileName { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="Action"/> to call when the services need to update for the <see cref="TelemetryOuting"/>.
        /// </summary>
        public Action UpdateServices { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="Action"/> to call when the timeout updates for the <see cref="TelemetryOuting"/>.
        /// </summary>
        public Action UpdateTimeout { get; set; }
    }
}
