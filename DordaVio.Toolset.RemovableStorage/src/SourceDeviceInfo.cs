namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Names the device that logs into a removable storage file.
    /// </summary>
    public sealed class SourceDeviceInfo
    {
        public SourceDeviceInfo(string deviceName)
        {
            DeviceName = deviceName;
        }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        public string DeviceName { get; }
    }
}
