using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Ethernet.CodeLoading;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// ViewModel for an auxiliary device (a unit associated with a logger) in the device list. It is never the
    /// active device and has no variants; it can be renamed, re-addressed, associated, tested and updated.
    /// Its image and category come from the device itself (the caches serve the logger view models).
    /// </summary>
    public class AuxiliaryDeviceViewModel : DisposableNotifyPropertyChangedBase, IDeviceViewModel
    {
        private static readonly DateTime s_firmwareUpdateIgnoreTime = DateTime.UtcNow.AddDays(-Settings.Default.FirmwareUpdatePromptTimeoutDays);
        private static readonly EnumLabelConverter s_stateConverter = new EnumLabelConverter { EnumType = typeof(DeviceStateType) };

        static readonly PropertyChangedEventArgs s_imageChangedEventArgs = new PropertyChangedEventArgs("Image");
        static readonly PropertyChangedEventArgs s_idChangedEventArgs = new PropertyChangedEventArgs("Id");
        static readonly PropertyChangedEventArgs s_productChangedEventArgs = new PropertyChangedEventArgs("Product");
        static readonly PropertyChangedEventArgs s_offloadNameChangedEventArgs = new PropertyChangedEventArgs("OffloadName");
        static readonly PropertyChangedEventArgs s_categoryChangedEventArgs = new PropertyChangedEventArgs("Category");
        static readonly PropertyChangedEventArgs s_serialNumberChangedEventArgs = new PropertyChangedEventArgs("SerialNumber");
        static readonly PropertyChangedEventArgs s_isAssociatedChangedEventArgs = new PropertyChangedEventArgs("IsAssociated");
        static readonly PropertyChangedEventArgs s_associatedDevicesCaptionChangedEventArgs = new PropertyChangedEventArgs("AssociatedDevicesCaption");
        static readonly PropertyChangedEventArgs s_associatedDevicesTooltipChangedEventArgs = new PropertyChangedEventArgs("AssociatedDevicesTooltip");
        static readonly PropertyChangedEventArgs s_isUnavailableChangedEventArgs = new PropertyChangedEventArgs("IsUnavailable");
        static readonly PropertyChangedEventArgs s_statusChangedEventArgs = new PropertyChangedEventArgs("Status");
        static readonly PropertyChangedEventArgs s_warningChangedEventArgs = new PropertyChangedEventArgs("Warning");
        static readonly PropertyChangedEventArgs s_canEditSettingsChangedEventArgs = new PropertyChangedEventArgs("CanEditSettings");
        static readonly PropertyChangedEventArgs s_canTestConnectionChangedEventArgs = new PropertyChangedEventArgs("CanTestConnection");
        static readonly PropertyChangedEventArgs s_isFirmwareUpdateAvailableChangedEventArgs = new PropertyChangedEventArgs("IsFirmwareUpdateAvailable");

        private readonly IDeviceNameCache m_deviceNameCache;
        private CodePackageCache m_codePackageCache;
        private AuxiliaryEthernetDevice m_device;
        private bool m_isFirmwareUpdateAvailable;

        internal AuxiliaryDeviceViewModel(IAuxiliaryDevice device, DeviceViewModelCollection parent, IDeviceNameCache deviceNameCache,
            CodePackageCache codePackageCache, DeviceImageCache deviceImageCache, IDeviceCategoryCache deviceCategoryCache)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (parent == null)
                throw new ArgumentNullException(nameof(parent));
            if (codePackageCache == null)
                throw new ArgumentNullException(nameof(codePackageCache));

            m_device = (AuxiliaryEthernetDevice)device;
            m_deviceNameCache = deviceNameCache;
            m_codePackageCache = codePackageCache;

            m_device.IdChanged += m_device_IdChanged;
            m_device.DeviceNameChanged += m_device_DeviceNameChanged;
            m_device.GroupingOffloadNameChanged += m_device_GroupingOffloadNameChanged;
            m_device.CategoryChanged += m_device_CategoryChanged;
            m_device.SerialNumberChanged += m_device_SerialNumberChanged;
            m_device.ImageChanged += m_device_ImageChanged;
            m_device.AssociatedDeviceNameChanged += m_device_AssociatedDeviceNameChanged;
            m_device.StateChanged += m_device_StateChanged;
            m_device.ComponentsChanged += m_device_ComponentsChanged;
            m_codePackageCache.CacheUpdated += m_codePackageCache_CacheUpdated;

            IgnoreFirmwareUpdate = new ParameterlessCommand(DismissFirmwareUpdates);

            UpdateIsFirmwareUpdateAvailable();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_device != null)
                {
                    m_device.IdChanged -= m_device_IdChanged;
                    m_device.DeviceNameChanged -= m_device_DeviceNameChanged;
                    m_device.GroupingOffloadNameChanged -= m_device_GroupingOffloadNameChanged;
                    m_device.CategoryChanged -= m_device_CategoryChanged;
                    m_device.SerialNumberChanged -= m_device_SerialNumberChanged;
                    m_device.ImageChanged -= m_device_ImageChanged;
                    m_device.AssociatedDeviceNameChanged -= m_device_AssociatedDeviceNameChanged;
                    m_device.StateChanged -= m_device_StateChanged;
                    m_device.ComponentsChanged -= m_device_ComponentsChanged;

                    // The device itself belongs to the service's auxiliary device list, which disposes it.
                    m_device = null;
                }

                if (m_codePackageCache != null)
                {
                    m_codePackageCache.CacheUpdated -= m_codePackageCache_CacheUpdated;
                    m_codePackageCache = null;
                }
            }
        }

        /// <summary>Gets the auxiliary device represented by this view model.</summary>
        public AuxiliaryEthernetDevice Device
        {
            get { return m_device; }
        }

        public IBaseDeviceKey DeviceKey
        {
            get { return m_device.Key; }
        }

        public ImageSource Image
        {
            get { return m_device.Image; }
        }

        public bool IsDiscoveryDevice
        {
            get { return true; }
        }

        /// <summary>An auxiliary device is never the active device.</summary>
        public bool IsActiveDevice
        {
            get { return false; }
        }

        public string Status
        {
            get { return (string)s_stateConverter.Convert(m_device.State, typeof(string), null, CultureInfo.CurrentCulture); }
        }

        public bool IsUnavailable
        {
            get { return m_device.State == DeviceStateType.Unavailable; }
        }

        public string Warning
        {
            get { return IsUnavailable ? Status : string.Empty; }
        }

        public bool CanActivate
        {
            get { return false; }
        }

        public bool CanChangeVariant
        {
            get { return false; }
        }

        public bool CanEditSettings
        {
            get
            {
                return m_device.State == DeviceStateType.Idle
                    && (m_device.SupportsAssociation || m_device.SupportsNetworkAddressChange || m_device.SupportsRename);
            }
        }

        public bool CanRemove
        {
            get { return true; }
        }

        public bool CanUpdateFirmware
        {
            get { return m_device.CanUpdateFirmware; }
        }

        public event EventHandler<EventArgs> CanUpdateFirmwareChanged
        {
            add { m_device.CanUpdateFirmwareChanged += value; }
            remove { m_device.CanUpdateFirmwareChanged -= value; }
        }

        public bool IsFirmwareUpdateAvailable
        {
            get { return m_isFirmwareUpdateAvailable; }
            private set
            {
                if (value != m_isFirmwareUpdateAvailable)
                {
                    m_isFirmwareUpdateAvailable = value;
                    OnPropertyChanged(s_isFirmwareUpdateAvailableChangedEventArgs);
                    IsFirmwareUpdateAvailableChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler<EventArgs> IsFirmwareUpdateAvailableChanged;

        public bool CanTestConnection
        {
            get { return m_device.State == DeviceStateType.Idle; }
        }

        public string Product
        {
            get { return m_device.DeviceName; }
        }

        public string Id
        {
            get { return m_device.Id; }
        }

        public string OffloadName
        {
            get { return m_device.GroupingOffloadName; }
        }

        public string Category
        {
            get { return m_device.Category; }
        }

        public int SerialNumber
        {
            get { return m_device.SerialNumber; }
        }

        /// <summary>Gets a value indicating whether the auxiliary device is associated with a logger.</summary>
        public bool IsAssociated
        {
            get { return !string.IsNullOrEmpty(m_device.AssociatedDeviceName); }
        }

        /// <summary>Gets the name of the logger the device is associated with (as the name cache knows it).</summary>
        public string AssociatedDevicesCaption
        {
            get
            {
                if (!IsAssociated)
                    return string.Empty;
                return m_deviceNameCache?.GetDeviceName(m_device.AssociatedDeviceName) ?? m_device.AssociatedDeviceName;
            }
        }

        public string AssociatedDevicesTooltip
        {
            get
            {
                return IsAssociated
                    ? string.Format(CultureInfo.CurrentCulture, "{0} #{1}", AssociatedDevicesCaption, m_device.AssociatedDeviceSerialNumber)
                    : DevicesResources.Text_NoAssociatedDevice;
            }
        }

        public ParameterlessCommand IgnoreFirmwareUpdate { get; }

        public void DismissFirmwareUpdates()
        {
            m_codePackageCache.DismissFirmwareUpdatesForDevice(m_device);
            UpdateIsFirmwareUpdateAvailable();
        }

        public event EventHandler<EventArgs> DeviceStateChanged
        {
            add { m_device.StateChanged += value; }
            remove { m_device.StateChanged -= value; }
        }

        public event EventHandler<OrderingPropertyChangedEventArgs> OrderingPropertyChanged;

        private void OnOrderingPropertyChanged(DeviceOrdering ordering)
        {
            OrderingPropertyChanged?.Invoke(this, new OrderingPropertyChangedEventArgs(ordering));
        }

        private void UpdateIsFirmwareUpdateAvailable()
        {
            IsFirmwareUpdateAvailable = m_device != null && m_codePackageCache.IsFirmwareUpdateAvailable(m_device, s_firmwareUpdateIgnoreTime);
        }

        private void m_device_IdChanged(object sender, EventArgs e)
        {
            OnOrderingPropertyChanged(DeviceOrdering.Id);
            OnPropertyChanged(s_idChangedEventArgs);
        }

        private void m_device_DeviceNameChanged(object sender, EventArgs e)
        {
            OnOrderingPropertyChanged(DeviceOrdering.Product);
            OnPropertyChanged(s_productChangedEventArgs);
        }

        private void m_device_GroupingOffloadNameChanged(object sender, EventArgs e)
        {
            OnOrderingPropertyChanged(DeviceOrdering.Name);
            OnPropertyChanged(s_offloadNameChangedEventArgs);
        }

        private void m_device_CategoryChanged(object sender, EventArgs e)
        {
            OnOrderingPropertyChanged(DeviceOrdering.Category);
            OnPropertyChanged(s_categoryChangedEventArgs);
        }

        private void m_device_SerialNumberChanged(object sender, EventArgs e)
        {
            OnOrderingPropertyChanged(DeviceOrdering.SerialNumber);
            OnPropertyChanged(s_serialNumberChangedEventArgs);
        }

        private void m_device_ImageChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_imageChangedEventArgs);
        }

        private void m_device_AssociatedDeviceNameChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_isAssociatedChangedEventArgs);
            OnPropertyChanged(s_associatedDevicesCaptionChangedEventArgs);
            OnPropertyChanged(s_associatedDevicesTooltipChangedEventArgs);
        }

        private void m_device_StateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_isUnavailableChangedEventArgs);
            OnPropertyChanged(s_statusChangedEventArgs);
            OnPropertyChanged(s_warningChangedEventArgs);
            OnPropertyChanged(s_canEditSettingsChangedEventArgs);
            OnPropertyChanged(s_canTestConnectionChangedEventArgs);
        }

        private void m_device_ComponentsChanged(object sender, EventArgs e)
        {
            UpdateIsFirmwareUpdateAvailable();
        }

        private void m_codePackageCache_CacheUpdated(object sender, EventArgs e)
        {
            UpdateIsFirmwareUpdateAvailable();
        }
    }
}
