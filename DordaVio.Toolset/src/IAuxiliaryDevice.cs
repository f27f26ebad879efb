using System.Net;

namespace DordaVio.Toolset
{
    /// <summary>
    /// An auxiliary device known to the Toolset (e.g. a device that is associated with a logger
    /// rather than being one): it can be renamed, given a new network address, associated with
    /// another device and reset.
    /// </summary>
    public interface IAuxiliaryDevice
    {
        /// <summary>
        /// Gets the key that identifies the auxiliary device.
        /// </summary>
        AuxiliaryDeviceKey Key { get; }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        int SerialNumber { get; }

        /// <summary>
        /// Gets the network address of the device.
        /// </summary>
        IPAddress NetworkAddress { get; }

        /// <summary>
        /// Gets the name of the device this device is associated with.
        /// </summary>
        string AssociatedDeviceName { get; }

        /// <summary>
        /// Gets the serial number of the device this device is associated with.
        /// </summary>
        int AssociatedDeviceSerialNumber { get; }

        /// <summary>
        /// Starts renaming the device.
        /// </summary>
        void BeginRename(RenameDeviceOperation renameOperation);

        /// <summary>
        /// Starts changing the network address of the device.
        /// </summary>
        void BeginNetworkAddressChange(UpdateNetworkAddressOperation updateNetworkAddressOperation);

        /// <summary>
        /// Starts associating the device with another device.
        /// </summary>
        void BeginAssociation(AssociateDeviceOperation associateOperation);

        /// <summary>
        /// Starts resetting the device.
        /// </summary>
        void ResetDevice(ResetDeviceOperation resetOperation);
    }
}
