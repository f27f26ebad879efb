using System.Net;
using System.Collections.Generic;
using Qualefen.Chp.Communication.Discovery;

namespace Qualefen.Chp.Communication.Connectivity
{
    /// <summary>
    /// Represents an object, used by the Link protocol, which handles the lifetime of a
    /// single discovered device.  
    /// </summary>
    public interface IAuxiliaryConnectableDevice
    {
        /// <summary>
        /// Device's name, used for display purposes
        /// </summary>
        /// <remarks>
        /// This will not change even if the device is set connectable
        /// and its name is later changed."/>
        /// </remarks>
        AuxiliaryDeviceInfo Info { get; }

        /// <summary>
        /// Called when the first complete device discovery response message
        /// is received, which indicates the device is present.
        /// </summary>
        /// <param name="details">Device network details</param>
        /// <param name="localIpAddress">Local IP address of the interface on which the device was discovered. This is normally the address of the interface which the device was discovered on.</param>
        void Connect(IPAddress localIpAddress, ConnectedAuxiliaryDeviceDetails details, IEnumerable<DeviceComponent> components);

        /// <summary>
        /// Called when the device is software-disable, removed from the
        /// device discovery mode, when the user requests disconnect, or when the current network
        /// configuration no longer corresponds to the one used when the device
        /// was connected.
        /// </summary>
        void Disconnect();
    }
}
