using Qualefen.Chp.Communication;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The identity of a device as the Toolset keeps it: a <see cref="DeviceKey"/> for a logger
    /// found on the network, an <see cref="AuxiliaryDeviceKey"/> for a device connected through
    /// one. Both carry the fields of the communication layer's <see cref="IDeviceInfo"/>.
    /// </summary>
    public interface IBaseDeviceKey : IDeviceInfo
    {
        /// <summary>
        /// Gets a value indicating whether the device is little endian.
        /// </summary>
        bool IsLittleEndian { get; }
    }
}
