namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Obtained Parameters for Telemetry Outings
    /// </summary>
    internal sealed class TelemetryOutingDeviceParameters
    {
        /// <summary>
        /// Gets or sets the <see cref="DeviceOffloadProperties"/> retrieved from the device monitor.
        /// </summary>
        public DeviceOffloadProperties OffloadProperties { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="DeviceInformation"/> retrieved from the device monitor.
        /// </summary>
        public DeviceInformation DeviceInfo { get; set; }
    }
}
