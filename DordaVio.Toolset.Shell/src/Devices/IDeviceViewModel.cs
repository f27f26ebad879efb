/*
 * Describes what a device list needs from one device entry: its key and display fields, flags
 * saying which commands apply, firmware update availability, and captions for associated devices.
 * CanUpdateFirmware and IsFirmwareUpdateAvailable each come with a change event, and
 * DeviceStateChanged and OrderingPropertyChanged are further notifications. The Product, Category,
 * Id and SerialNumber properties match DeviceOrdering values. DismissFirmwareUpdates is the only
 * method.
 */
using Qualefen.Infrastructure;
using System;
using System.Windows.Media;

namespace DordaVio.Toolset.Shell.Devices
{
    public interface IDeviceViewModel
    {
        #region Properties
        IBaseDeviceKey DeviceKey { get; }
        ImageSource Image { get; }
        bool IsDiscoveryDevice { get; }
        bool IsActiveDevice { get; }
        string Status { get; }
        bool IsUnavailable { get; }
        string Warning { get; }
        bool CanActivate { get; }
        bool CanChangeVariant { get; }
        bool CanEditSettings { get; }
        bool CanRemove { get; }
        bool CanUpdateFirmware { get; }
        event EventHandler<EventArgs> CanUpdateFirmwareChanged;
        bool IsFirmwareUpdateAvailable { get; }
        event EventHandler<EventArgs> IsFirmwareUpdateAvailableChanged;
        bool CanTestConnection { get; }
        string Product { get; }
        string Id { get; }
        string OffloadName { get; }
        string Category { get; }
        int SerialNumber { get; }
        bool IsAssociated { get; }
        string AssociatedDevicesCaption { get; }
        string AssociatedDevicesTooltip { get; }
        #endregion Properties
        #region Methods
        void DismissFirmwareUpdates();
        #endregion Methods
        #region Events
        event EventHandler<EventArgs> DeviceStateChanged;
        event EventHandler<OrderingPropertyChangedEventArgs> OrderingPropertyChanged;
        #endregion Events
    }
}
