using System;
using Qualefen.Chp.Communication;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Converts between the communication layer's device information and the Toolset's keys.
    /// </summary>
    public static class DeviceKeyExtensions
    {
        /// <summary>
        /// Gets the Toolset key for a discovered device: a <see cref="DeviceKey"/> for a
        /// <see cref="DeviceInfo"/>, an <see cref="AuxiliaryDeviceKey"/> for an <see cref="AuxiliaryDeviceInfo"/>.
        /// </summary>
        public static IBaseDeviceKey ToDeviceKey(this IDeviceInfo info)
        {
            switch (info)
            {
                case null:
                    return null;
                case IBaseDeviceKey key:
                    return key;
                case DeviceInfo deviceInfo:
                    return deviceInfo.ToDeviceKey();
                case AuxiliaryDeviceInfo auxiliaryInfo:
                    return new AuxiliaryDeviceKey(auxiliaryInfo);
                default:
                    throw new ArgumentException("Unknown kind of device information: " + info.GetType(), nameof(info));
            }
        }

        /// <summary>
        /// Gets the <see cref="DeviceKey"/> for a logger's <see cref="DeviceInfo"/>.
        /// </summary>
        public static DeviceKey ToDeviceKey(this DeviceInfo info)
        {
            if (info == null)
                return null;
            return info as DeviceKey ?? new DeviceKey(info.MetafileName, info.DiscoveredVariant, info.SerialNumber, info.IsLittleEndian);
        }

        /// <summary>
        /// Gets the communication layer's information for a key.
        /// </summary>
        public static DeviceInfo ToDeviceInfo(this DeviceKey key) => key;

        /// <summary>
        /// Gets the communication layer's information for an auxiliary key.
        /// </summary>
        public static AuxiliaryDeviceInfo ToDeviceInfo(this AuxiliaryDeviceKey key) => key?.Info;
    }
}
