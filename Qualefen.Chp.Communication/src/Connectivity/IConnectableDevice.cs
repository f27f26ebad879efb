using Qualefen.Chp.Communication.Discovery;
using System;
using System.Collections.Generic;
using System.Net;

namespace Qualefen.Chp.Communication.Connectivity
{
    /// <summary>
    /// Represents an object, used by the Link protocol, which handles the lifetime of a
    /// single discovered device.  
    /// </summary>
    public interface IConnectableDevice
    {
        /// <summary>
        /// The device's unique ID
        /// </summary>
        DeviceInfo Info { get; }

        /// <summary>
        /// Called when the user enables/disables the device, thereby changing the
        /// device's state as being pending to RESET.
        /// </summary>
        event EventHandler IsResetPendingChanged;

        /// <summary>
        /// Called when the first complete device discovery response message
        /// is received, which indicates the device is present.
        /// Ancillary Devices (which need to be connected to the main device) directly call this method on the main device to indicate 
        /// they need connecting, local IP address of device that needs connecting. This doesn't
        /// technically belong in this interface, but the device discovery will not receive a broadcast packet from an 
        /// ancillary device, so we cannot really run device discovery on it. Instead, we have to here in this connectivity layer.
        /// </summary>
        /// <param name="details">Device network details</param>
        /// <param name="components">Firmware components and versions which the device is running</param>
        void ConnectMainDevice(ConnectedDeviceDetails details, IEnumerable<DeviceComponent> components);

        /// <summary>
        /// Called when the device is removed from the device discovery mode, 
        /// when the user requests disconnect, or when the current network
        /// configuration no longer corresponds to the one used when the device
        /// was connected.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Called when an ancillary device is removed from the device discovery mode, 
        /// when the user requests disconnect, or when the current network
        /// configuration no longer corresponds to the one used when the device
        /// was connected.
        /// </summary>
        /// <param name="ancillaryName">The name of the ancillary device to disconnect</param>
        void DisconnectAncillary(string ancillaryName);

        /// <summary>
        /// This is the auxiliary counterpart of DisconnectAncillary. It is keyed by the same
        /// AuxiliaryDeviceInfo that AssociateAuxiliaryDevice uses, rather than by a name string, so
        /// the key passed here should be the one used when the auxiliary was associated.
        /// </summary>
        void DisconnectAuxiliary(AuxiliaryDeviceInfo auxiliaryKey);


        /// <summary>
        /// Sets the IP endpoint for the auxiliary associated with the device
        /// </summary>
        /// <param name="auxiliaryKey">The device key identifying the auxiliary device</param>
        /// <param name="ipEndPoint">The IP endpoint to be associated with the auxiliary device. If null the ancillary will be disconnected.</param>
        void AssociateAuxiliaryDevice(AuxiliaryDeviceInfo auxiliaryKey, IPEndPoint ipEndPoint);

        /// <summary>
        /// Sets the IP endpoint for the ancillary associated with the device
        /// </summary>
        /// <param name="name">The ancillary name</param>
        /// <param name="ipEndPoint">The IP endpoint to be associated with the ancillary device. If null the ancillary will be disconnected.</param>
        void AssociateAncillaryDevice(String name, IPEndPoint ipEndPoint);

        /// <summary>
        /// Sets the firmware components which are reported to be running on the ancillary device
        /// </summary>
        /// <param name="name">The ancillary name</param>
        /// <param name="components">List of components</param>
        void SetAncillaryDeviceComponents(String name, IEnumerable<DeviceComponent> components);

        /// <summary>
        /// This is the auxiliary counterpart of SetAncillaryDeviceComponents. Unlike the other
        /// auxiliary members, it identifies the device by a name string. Here an auxiliary is
        /// addressed by name, while Associate and Disconnect address it by AuxiliaryDeviceInfo, so
        /// callers must keep the two identities in step.
        /// </summary>
        void SetAuxiliaryDeviceComponents(string name, IEnumerable<DeviceComponent> components);

        /// <summary>
        /// Get a list of the ancillaries which are requiring a setup send because of section versions
        /// whilst the user is performing a firmware update. This list should be empty at the time of
        /// code load.
        /// </summary>
        IList<string> AncillariesRequiringSetupSendRequest { get; }
    }
}
