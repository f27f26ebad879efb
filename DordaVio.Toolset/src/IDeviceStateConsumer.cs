namespace DordaVio.Toolset
{
    /// <summary>
    /// Specifies the interface a component that monitors a device state can implement
    /// to receive notifications of device state changes.
    /// </summary>
    public interface IDeviceStateConsumer
    {
        /// <summary>
        /// Called when the device state is changed
        /// </summary>
        /// <param name="state">New device state</param>
        void OnDeviceStateChanged(DeviceStateType state);
    }
}
