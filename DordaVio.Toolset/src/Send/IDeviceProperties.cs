namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// The properties of the device a send goes to.
    /// </summary>
    public interface IDeviceProperties
    {
        /// <summary>
        /// Gets the key that identifies the device.
        /// </summary>
        DeviceKey Key { get; }
    }
}
