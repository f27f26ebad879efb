using System;

namespace Qualefen.Chp.Communication.Connectivity
{
    /// <summary>
    /// A firmware component running on a device, as used by firmware updates
    /// </summary>
    public interface IFirmwareUpdateDeviceComponent
    {
        /// <summary>
        /// Component name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Description of the component version
        /// </summary>
        string VersionDescription { get; }

        /// <summary>
        /// Component version
        /// </summary>
        Version Version { get; }
    }
}
