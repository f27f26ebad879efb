namespace DordaVio.Toolset
{
    /// <summary>
    /// The user's options for connecting to devices.
    /// </summary>
    public interface IConnectionOptions
    {
        /// <summary>
        /// Gets a value indicating whether a device's clock is set from the PC's when the device
        /// connects.
        /// </summary>
        bool SynchronizePCAndDeviceClocks { get; }
    }
}
