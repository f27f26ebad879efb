using System.Collections.Generic;
using System.Net;

namespace Qualefen.Chp.Communication.Discovery
{
    /// <summary>
    /// Ancillaries is a mutable Dictionary keyed by string, although the rest of the interface is
    /// read-only, so anything holding the details can add or remove entries. Add throws on a
    /// duplicate key. Lookups are ordinal and case-sensitive unless the creator supplied another
    /// comparer.
    /// </summary>
    public interface ILegacyDevicePresenceDetails
    {
        /// <summary>
        /// The IP address of the device.
        /// </summary>
        IPAddress IPAddress { get; }

        /// <summary>
        /// Details of any attached devices.
        /// </summary>
        Dictionary<string, ILegacyMetadataDeviceContextDeviceInfo> Ancillaries { get; }

        /// <summary>
        /// The local IP address.
        /// </summary>
        IPAddress LocalIPAddress { get; }

        /// <summary>
        /// A concatenation of the address and port.
        /// </summary>
        IPEndPoint ConnectivityEndPoint { get; }

        /// <summary>
        /// The device name.
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// The metafile version from the firmware.
        /// </summary>
        int MetafileVersion{get;}
        
        /// <summary>
        /// The metafile filename from the firmware.
        /// </summary>
        string MetafileName{get;}

        /// <summary>
        /// Whether or not to allow a discovered device to have an empty device name:
        /// truein the case of CHP4-050-X
        /// </summary>
        bool DeviceNameMayDiscoverAsEmpty { get; }
    }
}
