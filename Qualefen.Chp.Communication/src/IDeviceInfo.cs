using System;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// Base device information
    /// </summary>
    public interface IDeviceInfo: IEquatable<IDeviceInfo>
    {
        /// <summary>
        /// Device name
        /// </summary>
        string DeviceName { get; }
    }
}
