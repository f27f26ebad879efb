using System.Net;

namespace Qualefen.Chp.Communication.Discovery
{
    /// <summary>
    /// Every member is get-only, so consumers cannot alter these details, and an update arrives as
    /// a replacement set through the owning context. OSPort is an int, but an IPEndPoint built from
    /// it throws ArgumentOutOfRangeException outside 0 to 65535.
    /// </summary>
    public interface ILegacyAncillaryDevicePresenceDetails
    {
        /// <summary>
        /// The IP address of the ancillary device.
        /// </summary>
        IPAddress IPAddress { get; }
        /// <summary>
        /// The OS port of the ancillary device.
        /// </summary>
        int OSPort { get; }
        /// <summary>
        /// The local IP address. 
        /// </summary>
        IPAddress LocalIPAddress { get; }
        /// <summary>
        /// A concatenation of the address and port.
        /// </summary>
        IPEndPoint ConnectivityEndPoint { get; }
        /// <summary>
        /// The name of the ancillary device. 
        /// </summary>
        string Name { get;}
        /// <summary>
        /// Used to disable the connection to the device.
        /// </summary>
        bool ConnectToDevice { get; }
        /// <summary>
        /// Set to true if the device is little endian. Set by CANConnector and passed on to the ProtocolMessageFactory. 
        /// </summary>
        bool IsLittleEndian { get; }
        /// <summary>
        /// The name of the CHP device related to the ancillary device.
        /// </summary>
        string AssociatedDeviceName { get; }
        /// <summary>
        /// The serial number of the CHP device related to the ancillary device.
        /// </summary>
        int AssociatedDeviceSerialNumber { get; }
        /// <summary>
        /// A boolean to indicate whether a device which is being discovered is an auxiliary device. This value indicates the value reported on the wire. Not used by MDI at the moment.
        /// </summary>
        bool IsAuxiliary { get; }
    }
}
