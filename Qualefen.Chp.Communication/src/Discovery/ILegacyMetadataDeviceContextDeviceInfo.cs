using System.Net;

namespace Qualefen.Chp.Communication.Discovery
{
    public interface ILegacyMetadataDeviceContextDeviceInfo
    {
        /// <summary>
        /// The device name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The IP address
        /// </summary>
        IPAddress Address { get; }

        /// <summary>
        /// The OS port.
        /// </summary>
        int OSPort { get; }

        /// <summary>
        /// This gives the byte order of the device, matching the IsLittleEndian flag on ancillary
        /// presence details.
        /// </summary>
        bool IsLittleEndian { get; }
    }
}
