namespace DordaVio.Toolset
{
    /// <summary>
    /// A device known to the Toolset.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Gets a value indicating whether the device was found by discovery (and is identified by
        /// its <see cref="Key"/>) rather than only described.
        /// </summary>
        bool IsDiscoveryDevice { get; }

        /// <summary>
        /// Gets the key that identifies the device.
        /// </summary>
        DeviceKey Key { get; }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        int SerialNumber { get; }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        string DeviceName { get; }
    }
}
