namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Bit array of device functionalities.
    /// </summary>
    /// <remarks><see cref="RecordLength"/> must be large enough to contain all of the flags in this enum.</remarks>
    /// <remarks>This should match chpDeviceFunctionalities_t.</remarks>
    [System.Flags]
    public enum DeviceFunctionalities : uint
    {
        /// <summary>
        /// The device has no active functionalities.
        /// </summary>
        None = 0,

        /// <summary>
        /// The device is acting as an auxiliary device.
        /// Leave space to add new functionalities in the future without breaking older firmware.
        /// </summary>
        AuxiliaryDevice = 0x1,
    }
}
