using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Ethernet.CodeLoading;
using System.Globalization;
using System.ComponentModel;
using System.Windows.Input;
using System.Text;
using System.Runtime.InteropServices;
using DordaVio.Toolset.Offload;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// ViewModel for a device.
    /// </summary>
    public class DeviceViewModel : DisposableNotifyPropertyChangedBase, IDeviceViewModel
    {
        #region Fields

        /// <summary>
        /// Computed once when the type is first used, not on each check: a process left running
        /// keeps the same cutoff. With a timeout of 30 days, starting on day 100 gives a cutoff of
        /// day 70 for the whole session.
        /// </summary>
        private static readonly DateTime s_firmwareUpdateIgnoreTime = DateTime.UtcNow.AddDays(-Settings.Default.FirmwareUpdatePromptTimeoutDays);
        private readonly DeviceViewModelCollection m_parent;

        private ImageSource m_image;
        private DeviceImageCache m_deviceImageCache;

        // Factory which maps device keys to category names
        private readonly IDeviceCategoryCache m_deviceCategoryCache;
        private CodePackageCache m_codePackageCache;

        // Cached properties
        private bool m_isActiveDevice;
        private IDevice m_device;

        private readonly OffloadOptions m_offloadOptions;
        private bool m_isFirmwareUpdateAvailable;

        #endregion

        private const string s_embeddedVersionComponentName = "Embedded Version";
        static readonly PropertyChangedEventArgs s_imagePropertyChangedEventArgs = new PropertyChangedEventArgs("Image");
        static readonly PropertyChangedEventArgs s_componentsChangedEventArgs = new PropertyChangedEventArgs("Components");
        static readonly PropertyChangedEventArgs s_isActiveDevicePropertyChangedEventArgs = new PropertyChangedEventArgs("IsActiveDevice");
        static readonly PropertyChangedEventArgs s_idPropertyChangedEventArgs = new PropertyChangedEventArgs("Id");
        static readonly PropertyChangedEventArgs s_namePropertyChangedEventArgs = new PropertyChangedEventArgs("Name");
        static readonly PropertyChangedEventArgs s_isReceivingTelemetryChangedEventArgs = new PropertyChangedEventArgs("IsReceivingTelemetry");
        static readonly PropertyChangedEventArgs s_offloadNameChangedEventArgs = new PropertyChangedEventArgs("OffloadName");
        static readonly PropertyChangedEventArgs s_categoryChangedEventArgs = new PropertyChangedEventArgs("Category");
        static readonly PropertyChangedEventArgs s_offloadShortCommentChangedEventArgs = new PropertyChangedEventArgs("OffloadShortComment");
        static readonly PropertyChangedEventArgs s_offloadLongCommentChangedEventArgs = new PropertyChangedEventArgs("OffloadLongComment");
        static readonly PropertyChangedEventArgs s_offloadUserCommentChangedEventArgs = new PropertyChangedEventArgs("OffloadUserComment");
        static readonly PropertyChangedEventArgs s_autoOffloadModeChangedEventArgs = new PropertyChangedEventArgs("AutoOffloadMode");
        static readonly PropertyChangedEventArgs s_globalAutoOffloadStateChangedEventArgs = new PropertyChangedEventArgs("GlobalAutoOffloadState");
        static readonly PropertyChangedEventArgs s_isAssociatedChangedEventArgs = new PropertyChangedEventArgs("IsAssociated");
        static readonly PropertyChangedEventArgs s_associatedDevicesCaptionChangedEventArgs = new PropertyChangedEventArgs("AssociatedDevicesCaption");
        static readonly PropertyChangedEventArgs s_associatedDevicesTooltipChangedEventArgs = new PropertyChangedEventArgs("AssociatedDevicesTooltip");
        static readonly PropertyChangedEventArgs s_isUnavailableChangedEventArgs = new PropertyChangedEventArgs("IsUnavailable");
        static readonly PropertyChangedEventArgs s_statusChangedEventArgs = new PropertyChangedEventArgs("Status");
        static readonly PropertyChangedEventArgs s_canRemoveChangedEventArgs = new PropertyChangedEventArgs("CanRemove");
        static readonly PropertyChangedEventArgs s_warningChangedEventArgs = new PropertyChangedEventArgs("Warning");
        static readonly PropertyChangedEventArgs s_connectedMachineChangedEventArgs = new PropertyChangedEventArgs("ConnectedMachine");
        static readonly PropertyChangedEventArgs s_isFirmwareUpdateAvailableChangedEventArgs = new PropertyChangedEventArgs("IsFirmwareUpdateAvailable");
        static readonly PropertyChangedEventArgs s_canEditSettingsChangedEventArgs = new PropertyChangedEventArgs("CanEditSettings");

        private static EnumLabelConverter s_stateConverter = new EnumLabelConverter { EnumType = typeof(DeviceStateType) };

        #region Constructor

        internal DeviceViewModel(DeviceViewModelCollection parent, IDevice device, DeviceImageCache deviceImageCache, OffloadOptions offloadOptions,
                        CodePackageCache codePackageCache, IDeviceCategoryCache deviceCategoryCache)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (deviceImageCache == null)
            {
                throw new ArgumentNullException("deviceImageCache");
            }
            if (offloadOptions == null)
            {
                throw new ArgumentNullException("offloadOptions");
            }
            if (codePackageCache == null)
            {
                throw new ArgumentNullException("codePackageCache");
            }
            if (deviceCategoryCache == null)
            {
                throw new ArgumentNullException("deviceCategoryCache");
            }
            
            // Store parent
            m_parent = parent;
            m_offloadOptions = offloadOptions;

            // Store and subscribe to the device
            m_device = device;
            m_device.IsHiddenChanged += m_device_IsHiddenChanged;
            m_device.VariantChanged += m_device_VariantChanged;
            m_device.IdChanged += m_device_IdChanged;
            m_device.DeviceNameChanged += m_device_DeviceNameChanged;
            m_device.IsReceivingTelemetryChanged += m_device_IsReceivingTelemetryChanged;
            m_device.ConnectedAuxiliaryDevicesChanged += m_device_ConnectedAuxiliaryDevicesChanged;
            ((IFirmwareUpdateableDevice)m_device).ComponentsChanged += m_device_ComponentsChanged;
            m_device.StateChanged += m_device_StateChanged;
            m_device.IsVariantChangePendingChanged += m_device_IsVariantChangePendingChanged;
            m_device.ConnectedMachineNameChanged += m_device_ConnectedMachineNameChanged;
            m_device.OffloadProperties.NameChanged += OffloadProperties_NameChanged;
            m_device.OffloadProperties.DeviceCategoryChanged += OffloadProperties_DeviceCategoryChanged;
            m_device.OffloadProperties.ShortCommentChanged += OffloadProperties_ShortCommentChanged;
            m_device.OffloadProperties.LongCommentChanged += OffloadProperties_LongCommentChanged;
            m_device.OffloadProperties.UserCommentChanged += OffloadProperties_UserCommentChanged;
            m_device.OffloadProperties.AutoOffloadModeChanged += OffloadProperties_AutoOffloadModeChanged;
            m_offloadOptions.IsAutoOffloadEnabledChanged += m_offloadOptions_IsAutoOffloadEnabledChanged;

            // Set up the relevant caches
            m_deviceImageCache = deviceImageCache;
            m_deviceImageCache.ImagesUpdated += m_deviceImageCache_ImagesUpdated;
            m_deviceCategoryCache = deviceCategoryCache;
            m_codePackageCache = codePackageCache;
            m_codePackageCache.CacheUpdated += m_codePackageCache_CacheUpdated;

            // Set derived properties
            IsTelemetryDevice = !m_device.IsDiscoveryDevice;

            // Set up commands
            ResetDeviceCategory = new ParameterlessCommand(OnResetDeviceCategory);
            CopyIPAddress = new ParameterlessCommand(OnCopyIPAddress);
            IgnoreFirmwareUpdate = new ParameterlessCommand(OnIgnoreFirmwareUpdate);
            CopyFirmwareInformation = new ParameterlessCommand(OnCopyFirmwareInformation);

            // Update items
            UpdateImage();
            // This must run after the commands are created, because it sets ResetDeviceCategory's
            // enabled state.
            UpdateCommands();
            // Sets the initial flag. If it is true, the change events fire here, before any
            // subscriber can be attached.
            UpdateIsFirmwareUpdateAvailable();
        }

        #endregion

        #region Implementation of Dispose pattern

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribe from events

                if (m_device != null)
                {
                    m_device.IsHiddenChanged -= m_device_IsHiddenChanged;
                    m_device.VariantChanged -= m_device_VariantChanged;
                    m_device.IdChanged -= m_device_IdChanged;
                    m_device.DeviceNameChanged -= m_device_DeviceNameChanged;
                    m_device.IsReceivingTelemetryChanged -= m_device_IsReceivingTelemetryChanged;
                    m_device.ConnectedAuxiliaryDevicesChanged -= m_device_ConnectedAuxiliaryDevicesChanged;
                    ((IFirmwareUpdateableDevice)m_device).ComponentsChanged -= m_device_ComponentsChanged;
                    m_device.StateChanged -= m_device_StateChanged;
                    m_device.IsVariantChangePendingChanged -= m_device_IsVariantChangePendingChanged;
                    m_device.ConnectedMachineNameChanged -= m_device_ConnectedMachineNameChanged;
                    m_device.OffloadProperties.NameChanged -= OffloadProperties_NameChanged;
                    m_device.OffloadProperties.DeviceCategoryChanged -= OffloadProperties_DeviceCategoryChanged;
                    m_device.OffloadProperties.ShortCommentChanged -= OffloadProperties_ShortCommentChanged;
                    m_device.OffloadProperties.LongCommentChanged -= OffloadProperties_LongCommentChanged;
                    m_device.OffloadProperties.UserCommentChanged -= OffloadProperties_UserCommentChanged;
                    m_device.OffloadProperties.AutoOffloadModeChanged -= OffloadProperties_AutoOffloadModeChanged;
                    // The offload options handler is removed inside the device block. If m_device
                    // were already null, this subscription would be left attached.
                    m_offloadOptions.IsAutoOffloadEnabledChanged -= m_offloadOptions_IsAutoOffloadEnabledChanged;

                    // The device reference is cleared so that late handlers which test for null,
                    // such as UpdateIsFirmwareUpdateAvailable, see the disposed state. Any other
                    // member that reads m_device after this point will throw.
                    m_device = null;

                    // NOTE: do not dispose the device. This is the responsibility
                    // of the DeviceViewModelCollection. Failure to remember this
                    // will lead to some confusing errors!
                }

                if (m_deviceImageCache != null)
                {
                    m_deviceImageCache.ImagesUpdated -= m_deviceImageCache_ImagesUpdated;
                    m_deviceImageCache = null;
                }

                if (m_codePackageCache != null)
                {
                    m_codePackageCache.CacheUpdated -= m_codePackageCache_CacheUpdated;
                    m_codePackageCache = null;
                }
            }
        }

        #endregion

        #region Device properties

        /// <summary>Gets the device object represented by this view model.</summary>
        public IDevice Device
        {
            get { return m_device; }
        }

        /// <summary>Gets the firmware components of the device.</summary>
        public IEnumerable<IDeviceComponent> Components
        {
            get
            {
                // The "Embedded Version" entry is filtered out of the displayed list, but
                // OnCopyFirmwareInformation still copies every component, including that one.
                foreach (var component in ((IFirmwareUpdateableDevice)m_device).Components.Where(c => (c.Name != s_embeddedVersionComponentName)))
                {
                    yield return component;
                }
            }
        }

        /// <summary>Gets a value indicating whether the device is a discovery device or a telemetry device.</summary>
        public bool IsDiscoveryDevice
        {
            get { return m_device.IsDiscoveryDevice; }
        }

        /// <summary>Gets a value indicating whether this is the active device.</summary>
        public bool IsActiveDevice
        {
            get
            {
                return m_isActiveDevice;
            }
            internal set
            {
                if (m_isActiveDevice != value)
                {
                    m_isActiveDevice = value;
                    OnPropertyChanged(s_isActiveDevicePropertyChangedEventArgs);
                }
            }
        }

        /// <summary>Gets a value indicating whether the device is receiving telemetry.</summary>
        public bool IsReceivingTelemetry
        {
            get { return m_device.IsReceivingTelemetry; }
        }

        /// <summary>Gets a value indicating whether the device still has connections that are associated with it.</summary>
        public bool IsAssociated
        {
            get { return m_device.ConnectedAuxiliaryDevices.Any(); }
        }

        /// <summary>Gets a string that briefly describes the association state of a device, it has zero or more associates.</summary>
        /// <remarks>
        /// This value is independent of UI-tweaking.  That is it is only influenced by whether there any connection actually
        /// associated with this device or not.  This presents the user with the same information they could glean from
        /// the Config -> Associations page.
        /// </remarks>
        public string AssociatedDevicesCaption
        {
            get
            {
                var caption = String.Empty;
                if (IsAssociated)
                {
                    // The count is taken again here, so ConnectedAuxiliaryDevices is enumerated
                    // twice: once in IsAssociated and once here. The second argument fills the
                    // plural suffix, so 1 gives "" and 3 gives "s".
                    Int32 numberOfConnections = m_device.ConnectedAuxiliaryDevices.Count();
                    caption = String.Format(CultureInfo.CurrentCulture, DevicesResources.FormatText_AuxiliaryDeviceConnections, numberOfConnections,
                                                numberOfConnections > 1 ? "s" : String.Empty);
                }
                return caption;
            }
        }

        /// <summary>Gets a string that enumerates the AuxiliaryDevice names for the purposes of a rich UI tooltip.</summary>
        public string AssociatedDevicesTooltip
        {
            get
            {
                var tooltip = String.Empty;
                if (IsAssociated)
                {
                    tooltip = DevicesResources.LinkedAuxiliaryDevices + Environment.NewLine;
                    // Device names are taken from ConnectedAncillaryDevices, while IsAssociated
                    // tests ConnectedAuxiliaryDevices.
                    tooltip += String.Join(Environment.NewLine, m_device.ConnectedAncillaryDevices);
                }
                return tooltip;
            }
        }

        #endregion

        #region Branchable offload properties

        /// <summary>
        /// Gets the name of the device.  The device name is a human-readable name assigned by either the user or automatically
        /// during the offload process.
        /// </summary>
        public string OffloadName
        {
            get { return m_device.OffloadProperties.Name; }
            
            set
            {
                if (m_device.OffloadProperties.Name != value)
                {
                    // A timestamp of local UTC now is attached, following the same assumption
                    // described for Id below.
                    m_device.OffloadProperties.UpdateName(value, DateTime.UtcNow);
                }
            }
        }

        void OffloadProperties_NameChanged(object sender, EventArgs e)
        {
            // The ordering notification is raised before PropertyChanged, so a sorting listener
            // can re-sort before the bound cells refresh.
            OnOrderingPropertyChanged(new OrderingPropertyChangedEventArgs(DeviceOrdering.Name));
            OnPropertyChanged(s_offloadNameChangedEventArgs);
        }

        /// <summary>Gets the device category.</summary>
        public string Category
        {
            get
            {
                // An empty stored category falls back to the default mapped from the device key's
                // metadata name. That lets the view show a category even when none was assigned.
                if (string.IsNullOrEmpty(m_device.OffloadProperties.DeviceCategory))
                {
                    // default case
                    if (m_device.Key == null)
                    {
                        return string.Empty;
                    }

                    string defaultDeviceCategory = m_deviceCategoryCache.ObtainDefaultDeviceCategory(m_device.Key.MetadataName);
                    if ((defaultDeviceCategory == null))
                    {
                        return string.Empty;
                    }
                    return defaultDeviceCategory;
                }
                else
                {
                    return m_device.OffloadProperties.DeviceCategory;
                }
            }

            set
            {
                if (m_device.OffloadProperties.DeviceCategory != value)
                {
                    m_device.OffloadProperties.UpdateDeviceCategory(value, DateTime.UtcNow);
                }
            }
        }

        void OffloadProperties_DeviceCategoryChanged(object sender, EventArgs e)
        {
            OnOrderingPropertyChanged(new OrderingPropertyChangedEventArgs(DeviceOrdering.Category));
            // OffloadProperties.UpdateDeviceCategory can be called to clear the device category to null. If this is the case, reevaluate
            // whether the action to clear the device category is allowed.
            UpdateCommands();
            OnPropertyChanged(s_categoryChangedEventArgs);
        }

        /// <summary>
        /// Gets a summary of the device properties in a single string.
        /// </summary>
        public string OffloadShortComment
        {
            get { return m_device.OffloadProperties.ShortComment; }
            set
            {
                if (m_device.OffloadProperties.ShortComment != value)
                {
                    m_device.OffloadProperties.UpdateShortComment(value, DateTime.UtcNow);
                }
            }
        }

        void OffloadProperties_ShortCommentChanged(object sender, System.EventArgs e)
        {
            OnPropertyChanged(s_offloadShortCommentChangedEventArgs);
        }

        /// <summary>
        /// Gets a long-form description of the device properties.
        /// </summary>
        public string OffloadLongComment
        {
            get { return m_device.OffloadProperties.LongComment; }
            set
            {
                if (m_device.OffloadProperties.LongComment != value)
                {
                    m_device.OffloadProperties.UpdateLongComment(value, DateTime.UtcNow);
                }
            }
        }

        void OffloadProperties_LongCommentChanged(object sender, System.EventArgs e)
        {
            OnPropertyChanged(s_offloadLongCommentChangedEventArgs);
        }

        /// <summary>
        /// Gets or sets a user-defined comment about these device properties.
        /// </summary>
        public string OffloadUserComment
        {
            get { return m_device.OffloadProperties.UserComment; }
            set
            {
                if (m_device.OffloadProperties.UserComment != value)
                {
                    m_device.OffloadProperties.UpdateUserComment(value, DateTime.UtcNow);
                }
            }
        }

        void OffloadProperties_UserCommentChanged(object sender, System.EventArgs e)
        {
            OnPropertyChanged(s_offloadUserCommentChangedEventArgs);
        }

        /// <summary>
        /// Gets or sets the auto offload mode for this device.
        /// </summary>
        public AutoOffloadMode AutoOffloadMode
        {
            get { return m_device.OffloadProperties.AutoOffloadMode; }
            set
            {
                // There is no equality check and no handler here. The change notification comes
                // from the AutoOffloadModeChanged event on the offload properties.
                m_device.OffloadProperties.AutoOffloadMode = value;
            }
        }

        void OffloadProperties_AutoOffloadModeChanged(object sender, System.EventArgs e)
        {
            OnPropertyChanged(s_autoOffloadModeChangedEventArgs);
        }

        void m_offloadOptions_IsAutoOffloadEnabledChanged(object sender, EventArgs e)
        {
            // A change to the global switch also re-raises AutoOffloadMode, because what the view
            // shows for it depends on the global state.
            OnPropertyChanged(s_autoOffloadModeChangedEventArgs);
            OnPropertyChanged(s_globalAutoOffloadStateChangedEventArgs);
        }

        /// <summary>
        /// Gets a textual string representing the global auto-offload state.
        /// </summary>
        public string GlobalAutoOffloadState
        {
            get
            {
                if (!m_offloadOptions.IsAutoOffloadEnabled)
                {
                    return DevicesResources.Disabled;
                }
                else
                {
                    return DevicesResources.Enabled;
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets a value indicating whether this is telemetry device.
        /// </summary>
        public bool IsTelemetryDevice { get; }

        /// <summary>
        /// Gets a value indicating whether the device is unavailable.
        /// </summary>
        public bool IsUnavailable
        {
            get
            {
                return m_device.State == DeviceStateType.Unavailable;
            }
        }

        /// <summary>
        /// Gets a warning about the device, or an empty string if there is none.
        /// </summary>
        public string Warning
        {
            get
            {
                if (m_device.IsVariantChangePending)
                {
                    return DevicesResources.VariantChangePending;
                }

                if (IsUnavailable)
                {
                    // The warning text is the state label produced by the enum label converter.
                    return (string)s_stateConverter.Convert(m_device.State, typeof(string), null, CultureInfo.CurrentCulture);
                }

                return string.Empty;
            }
        }

        /// <summary>Gets the status of the device.</summary>
        public string Status
        {
            get
            {
                string result;
                if (IsDiscoveryDevice)
                {
                    // For discovery devices, an unreachable unit reports which machine holds the
                    // connection instead of a plain state label.
                    if (IsUnavailable)
                    {
                        result = String.Format(CultureInfo.CurrentCulture, DevicesResources.ConnectedToX, ConnectedMachine);
                    }
                    else
                    {
                        result = (string)s_stateConverter.Convert(m_device.State, typeof(string), null, CultureInfo.CurrentCulture);
                    }
                }
                else
                {
                    result = IsReceivingTelemetry ? DevicesResources.IsReceivingTelemetry_True : DevicesResources.IsReceivingTelemetry_False;
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the device name.  If variant support is switched on then this will return "DeviceName VariantName" otherwise
        /// it will simply return device name.
        /// </summary>
        public string Name
        {
            get
            {
                string result;
                if (m_device.SupportsVariants)
                {
                    if (string.IsNullOrEmpty(m_device.Variant))
                    {
                        // With no variant set, the name is built as "<device name> <null variant
                        // name>". A set variant is returned alone, without the device name.
                        result = String.Format(CultureInfo.CurrentCulture, "{0} {1}", m_device.DeviceName, VariantPackage.NullVariantName);
                    }
                    else
                    {
                        result = m_device.Variant;
                    }
                }
                else
                {
                    result = m_device.DeviceName;
                }
                return result;
            }
        }

        /// <summary>Gets or sets the image source object that corresponds to the device icon.</summary>
        public ImageSource Image
        {
            // ImageSource is immutable so this is reasonably safe
            get { return m_image; }
            
            private set
            {
                if (!ReferenceEquals(m_image, value))
                {
                    m_image = value;
                    OnPropertyChanged(s_imagePropertyChangedEventArgs);
                }
            }
        }
        
        /// <summary>Gets or sets the device id.</summary>
        public string Id
        {
            get { return m_device.Id; }
            set
            {
                if (m_device.Id != value)
                {
                    // NOTE: we need to specify a timestamp to use. We don't have access
                    // to the database timestamp, so we make the assumption that the local
                    // client and the offload device are "close" together in time - the
                    // best we can do given the constraints of the database right now.
                    m_device.UpdateId(value, DateTime.UtcNow);
                    // NOTE: we'll get a notification from the device object
                    // telling us that the change has happened so we can update
                    // our interface.
                }
            }
        }

        public IBaseDeviceKey DeviceKey
        {
            get { return m_device.Key; }
        }

        /// <summary>
        /// Gets a textual string representing the connected machine
        /// </summary>
        public string ConnectedMachine
        {
            get
            {
                // When the device is connected through a different port, a fixed message is shown
                // in place of the machine name.
                if (!m_device.IsConnectedToADifferentPort)
                {
                    return m_device.ConnectedMachineName;
                }
                else
                {
                    return DevicesResources.ADifferentApplicationOnThisMachine;
                }
            }
        }

        /// <summary>
        /// Returns a value indicating whether you can activate this discovery device. This only applies to network ethernet units at the moment.
        /// </summary>
        public bool CanActivate
        {
            get
            {
                // if the device is already active, return just false.
                if (IsActiveDevice)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns a value indicating whether the devices can be removed from the listi of devices. This only applies to network ethernet units at the moment.
        /// </summary>
        public bool CanRemove
        {
            get
            {
                // A telemetry device that is receiving data cannot be removed. Discovery devices
                // can always be removed.
                if (IsReceivingTelemetry && (!m_device.IsDiscoveryDevice))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns a value indicating whether the device supports changing the variant.
        /// </summary>
        public bool CanChangeVariant
        {
            get
            {
                return m_device.SupportsVariants 
                    && m_device.State == DeviceStateType.Idle
                    && m_device.DeviceName != Ethernet.EthernetDevice.UnknownDeviceName;     // if device name not set assume fw does not know its own name
            }
        }

        public bool CanEditSettings
        {
            get
            {
                // Settings can only be edited while the device is in the Idle state, and
                // only for Ethernet devices that support association, address change or rename.
                if (m_device.State != DeviceStateType.Idle)
                {
                    return false;
                }

                var etherDevice = m_device as Ethernet.IEthernetDevice;
                if (etherDevice != null)
                {
                    return etherDevice.SupportsAssociation || etherDevice.SupportsNetworkAddressChange || etherDevice.SupportsRename;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns a value indicating whether the device can have its firmware updated.  This only applies to network ethernet units at the moment.
        /// </summary>
        public bool CanUpdateFirmware
        {
            get
            {
                return ((IFirmwareUpdateableDevice)m_device).CanUpdateFirmware;
            }
        }

        /// <summary>
        /// Occurs when the value of <see cref="CanUpdateFirmware"/> changes.
        /// </summary>
        public event EventHandler<EventArgs> CanUpdateFirmwareChanged
        {
            add
            {
                ((IFirmwareUpdateableDevice)m_device).CanUpdateFirmwareChanged += value;
            }
            remove
            {
                ((IFirmwareUpdateableDevice)m_device).CanUpdateFirmwareChanged -= value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a firmware update is available for this firmware.
        /// </summary>
        public bool IsFirmwareUpdateAvailable
        {
            get
            {
                return m_isFirmwareUpdateAvailable;
            }
            private set 
            {
                // Only fire the changed events when there's a change, otherwise we can fire double events
                if (value != m_isFirmwareUpdateAvailable)
                {
                    m_isFirmwareUpdateAvailable = value;
                    OnPropertyChanged(s_isFirmwareUpdateAvailableChangedEventArgs);
                    OnIsFirmwareUpdateAvailableChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the value of <see cref="IsFirmwareUpdateAvailable"/> changes.
        /// </summary>
        public event EventHandler<EventArgs> IsFirmwareUpdateAvailableChanged;
        private void OnIsFirmwareUpdateAvailableChanged(EventArgs args)
        {
            if (IsFirmwareUpdateAvailableChanged != null)
            {
                IsFirmwareUpdateAvailableChanged(this, args);
            }
        }

        /// <summary>
        /// Gets a value indicating whether a connection test can be performed.
        /// </summary>
        public bool CanTestConnection
        {
            get
            {
                // For now we can see if the device is currently connected and allow a connection test.
                // There are other things under this as well but for now I am allowing it.
                return m_device.State == DeviceStateType.Idle;
            }
        }

        public bool CanEditCategory
        {
            get
            {
                return !Settings.Default.HasFixedDeviceCategories && !IsTelemetryDevice;
            }
        }

        public bool CanViewCategory
        {
            get { return CanEditCategory || (!String.IsNullOrEmpty(Category)); }
        }

        public string Product
        {
            get { return m_device.DeviceName; }
        }

        public int SerialNumber
        {
            get { return m_device.SerialNumber; }
        }

        public event EventHandler<OrderingPropertyChangedEventArgs> OrderingPropertyChanged;
        private void OnOrderingPropertyChanged(OrderingPropertyChangedEventArgs args)
        {
            if (OrderingPropertyChanged != null)
            {
                OrderingPropertyChanged(this, args);
            }
        }

        #region Commands

        public ParameterlessCommand ResetDeviceCategory { get; }

        private void OnResetDeviceCategory()
        {
            // This should cause a property changed event
            // requery the special name behaviour.
            Category = string.Empty;
            // The command is disabled directly as well, because the setter does nothing when the
            // stored category already equals the empty string and so raises no event.
            ResetDeviceCategory.IsExecuteDisabled = true;
        }

        public ParameterlessCommand CopyIPAddress { get; }
        
        private void OnCopyIPAddress()
        {
            // Adding a wait cursor due to occasional crashes on copy to clipboard.
            // http://stackoverflow.com/questions/11361517/using-icon-with-flags-argberror-in-visual-studio-2010-winforms-project
            using (new OverrideCursor(Cursors.Wait))
            {
                try
                {
                    Clipboard.SetText(m_device.NetworkAddress.ToString());
                }
                catch (COMException e)
                {
                    string message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.FailedToCopyToClipboardFormat, e.Message);
                    MessageBox.Show(Application.Current.MainWindow, message, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        public ParameterlessCommand IgnoreFirmwareUpdate { get; }
        
        private void OnIgnoreFirmwareUpdate()
        {
            DismissFirmwareUpdates();
        }

        public ParameterlessCommand CopyFirmwareInformation { get; }
        
        private void OnCopyFirmwareInformation()
        {
            StringBuilder returnData = new StringBuilder();

            // add variant
            returnData.Append("Variant: ");
            returnData.AppendLine(m_device.Variant);
            // add IP
            returnData.Append("IP address: ");
            returnData.AppendLine(m_device.NetworkAddress.ToString());
            // add SerialNumber
            returnData.Append("Serial number: ");
            returnData.AppendLine(m_device.SerialNumber.ToString());
            // add all components in name:version
            foreach (IDeviceComponent component in ((IFirmwareUpdateableDevice)m_device).Components)
            {
                returnData.Append(component.Name);
                returnData.Append(": ");
                returnData.AppendLine(component.VersionDescription);
            }
            // As in OnCopyIPAddress, a COMException from the clipboard is reported to the user.
            try
            {
                Clipboard.SetText(returnData.ToString());
            }
            catch (COMException e)
            {
                string message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.FailedToCopyToClipboardFormat, e.Message);
                MessageBox.Show(Application.Current.MainWindow, message, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #endregion

        #region Event handlers

        void m_device_ComponentsChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_componentsChangedEventArgs);
            UpdateIsFirmwareUpdateAvailable();
        }

        void m_deviceImageCache_ImagesUpdated(object sender, EventArgs e)
        {
            UpdateImage();
        }

        void m_device_IsHiddenChanged(object sender, EventArgs e)
        {
            if (m_device.IsHidden)
            {
                // The parent collection decides visibility, and this view model stays subscribed
                // while it is hidden.
                m_parent.Hide(this);
            }
            else
            {
                m_parent.Show(this);
            }
        }

        void m_device_VariantChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_namePropertyChangedEventArgs);
        }

        void m_device_IdChanged(object sender, EventArgs e)
        {
            OnOrderingPropertyChanged(new OrderingPropertyChangedEventArgs(DeviceOrdering.Id));
            OnPropertyChanged(s_idPropertyChangedEventArgs);
        }

        void m_device_DeviceNameChanged(object sender, EventArgs e)
        {
            OnOrderingPropertyChanged(new OrderingPropertyChangedEventArgs(DeviceOrdering.Product));
            OnPropertyChanged(s_namePropertyChangedEventArgs);
        }

        void m_device_IsReceivingTelemetryChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_isReceivingTelemetryChangedEventArgs); 
            OnPropertyChanged(s_statusChangedEventArgs);
            OnPropertyChanged(s_canRemoveChangedEventArgs);
        }

        void m_device_ConnectedAuxiliaryDevicesChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_isAssociatedChangedEventArgs);
            OnPropertyChanged(s_associatedDevicesCaptionChangedEventArgs);
            OnPropertyChanged(s_associatedDevicesTooltipChangedEventArgs);
        }

        void m_device_StateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_isUnavailableChangedEventArgs);
            OnPropertyChanged(s_statusChangedEventArgs);
            OnPropertyChanged(s_warningChangedEventArgs);
            OnPropertyChanged(s_connectedMachineChangedEventArgs);
            OnPropertyChanged(s_canEditSettingsChangedEventArgs);
        }

        /// <summary>
        /// Occurs when the DeviceState property value changes.
        /// </summary>
        public event EventHandler<EventArgs> DeviceStateChanged
        {
            add
            {
                // The handler is forwarded to the device's StateChanged, so subscribers see the
                // device as sender. Remove must be called before Dispose clears m_device.
                m_device.StateChanged += value;
            }

            remove
            {
                m_device.StateChanged -= value;
            }
        }

        void m_device_IsVariantChangePendingChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_warningChangedEventArgs);
        }

        void m_device_ConnectedMachineNameChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_connectedMachineChangedEventArgs);
            OnPropertyChanged(s_statusChangedEventArgs);
        }

        void m_codePackageCache_CacheUpdated(object sender, EventArgs e)
        {
            UpdateIsFirmwareUpdateAvailable();
        }


        #endregion

        #region Private methods

        private void UpdateImage()
        {
            if (m_device.IsDiscoveryDevice)
            {
                // The image key uses the metafile version as the major part only, for example a
                // version of 3 becomes 3.0.0.0. This assumes m_device.Key is non-null for
                // discovery devices.
                Image = m_deviceImageCache.GetImageSourceForKey(new MetadataKey(m_device.Key.MetafileName, new Version(m_device.MetafileVersion, 0, 0, 0)));
            }
            else
            {
                Image = m_deviceImageCache.TelemetryImage;
            }
        }

        private void UpdateCommands()
        {
            // Reset is only possible when an explicit category is stored. A category that comes
            // only from the default cache leaves the command disabled.
            ResetDeviceCategory.IsExecuteDisabled = string.IsNullOrEmpty(m_device.OffloadProperties.DeviceCategory);
        }

        private void UpdateIsFirmwareUpdateAvailable()
        {
            // The null check on m_device matters because code package cache events can still
            // arrive during teardown. Dispose sets m_device to null before it unhooks
            // CacheUpdated.
            IsFirmwareUpdateAvailable = (m_device != null && m_codePackageCache.IsFirmwareUpdateAvailable((IFirmwareUpdateableDevice)m_device, s_firmwareUpdateIgnoreTime));
        }

        public void DismissFirmwareUpdates()
        {
            m_codePackageCache.DismissFirmwareUpdatesForDevice((IFirmwareUpdateableDevice)m_device);
            // Availability is recomputed right away, so that IsFirmwareUpdateAvailable drops once
            // the cache records the dismissal.
            UpdateIsFirmwareUpdateAvailable();
        }

        #endregion
    }
}
