/*
 * Presents a discovered device, known only by key, product name and serial number, as an
 * IDeviceViewModel. It reports itself unavailable and not active, and every Can… capability is
 * false, so it offers no actions.
 */
using System;
using System.Globalization;
using System.Windows.Media;

namespace DordaVio.Toolset.Shell.Devices
{
    public class UnknownAssociableDeviceViewModel : IDeviceViewModel
    {
        public UnknownAssociableDeviceViewModel(IBaseDeviceKey key, string productName, int serialNumber)
        {
            DeviceKey = key;
            Product = productName;
            SerialNumber = serialNumber;
        }

        public IBaseDeviceKey DeviceKey { get; }
        public bool IsActiveDevice => false;
        public bool IsDiscoveryDevice => true;
        public ImageSource Image => null;

        public bool IsUnavailable => true;
        public bool CanActivate => false;
        public bool CanRemove => false;
        public bool CanChangeVariant => false;
        public bool CanEditSettings => false;
        public bool CanUpdateFirmware => false;

        /// <summary>
        /// The empty accessors discard subscriptions. Since nothing here ever changes, no event is
        /// raised and no handler is kept.
        /// </summary>
        public event EventHandler<EventArgs> CanUpdateFirmwareChanged
        {
            add { }
            remove { }
        }

        public bool IsFirmwareUpdateAvailable => false;

        public event EventHandler<EventArgs> IsFirmwareUpdateAvailableChanged
        {
            add { }
            remove { }
        }

        public bool CanTestConnection => false;
        public string Product { get; }
        /// <summary>
        /// If the key's DeviceName is null or empty, Id is just Product. Otherwise it is "Product
        /// #SerialNumber" in invariant culture; for example, "Pump" with 42 gives "Pump #42".
        /// </summary>
        public string Id => string.IsNullOrEmpty(DeviceKey.DeviceName) ? Product : string.Format(CultureInfo.InvariantCulture, "{0} #{1}", Product, SerialNumber);
        public string OffloadName => string.Empty;
        public string Category => string.Empty;
        public int SerialNumber { get; }
        public bool IsAssociated => false;

        public string AssociatedDevicesCaption => string.Empty;
        public string AssociatedDevicesTooltip => string.Empty;
        public string Warning => string.Empty;
        public string Status => string.Empty;

        public void DismissFirmwareUpdates()
        {
        }

        public event EventHandler<EventArgs> DeviceStateChanged
        {
            add { }
            remove { }
        }

        public event EventHandler<OrderingPropertyChangedEventArgs> OrderingPropertyChanged
        {
            add { }
            remove { }
        }
    }
}
