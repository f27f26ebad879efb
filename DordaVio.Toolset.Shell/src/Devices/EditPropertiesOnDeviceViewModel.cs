using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.NetworkConfiguration;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// The view model that manages the edit properties or a device
    /// window.
    /// </summary>
    public class EditPropertiesOnDeviceViewModel : DisposableNotifyPropertyChangedBase, INotifyDataErrorInfo
    {
        #region Fields
        /// <summary>
        /// Reusable empty <see cref="byte"/> array to use for pinging.
        /// </summary>
        private static readonly byte[] s_pingData = new byte[1];

        /// <summary>
        /// <see cref="TimeSpan"/> defining the maximum duration for
        /// pinging.
        /// </summary>
        private static readonly TimeSpan s_maxPingDuration =
            TimeSpan.FromSeconds(3);

        /// <summary>
        /// The time to wait before attempting to
        /// contact a device after it has been reset when completing a
        /// rename or change network address operation.
        /// </summary>
        private static readonly TimeSpan s_waitTimeBeforeReset =
            TimeSpan.FromSeconds(2);

        /// <summary>
        /// A valid name is 1 to 27 characters: the first and last may not be a space, '#', '(',
        /// ')', '{' or '}', while the middle may also hold spaces and those symbols. For example
        /// "Logger 1" passes, " Logger" and "Logger#" fail.
        /// </summary>
        private static readonly Regex s_nameValidation =
            new Regex(
                    "^[A-Za-z0-9\\+\\._-]([A-Za-z0-9\\+\\._#\\(\\)\\{} -]{0,25}[A-Za-z0-9\\+\\._#\\(\\)\\{}-])?$");

        /// <summary>
        /// Event args for the <see cref="Name"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_namePropertyChangedEventArgs =
            new PropertyChangedEventArgs("Name");

        /// <summary>
        /// Event args for the <see cref="IPAddress"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_ipAddressPropertyChangedEventArgs =
            new PropertyChangedEventArgs("IPAddress");

        /// <summary>
        /// Event args for the <see cref="FourthIPAddressOctet"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_fourthIpAddressOctetPropertyChangedEventArgs =
            new PropertyChangedEventArgs("FourthIPAddressOctet");

        /// <summary>
        /// Event args for the <see cref="SubnetMask"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_subnetMaskPropertyChangedEventArgs =
            new PropertyChangedEventArgs("SubnetMask");

        /// <summary>
        /// Event args for the <see cref="CheckingIPAddressIsFree"/>
        /// property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_checkingIPAddressFreePropertyChangedEventArgs =
            new PropertyChangedEventArgs("CheckingIPAddressIsFree");

        /// <summary>
        /// Event args for the <see cref="CanCheckIPAddressIsFree"/>
        /// property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_canCheckIPAddressFreePropertyChangedEventArgs =
            new PropertyChangedEventArgs("CanCheckIPAddressIsFree");

        /// <summary>
        /// Event args for the <see cref="HaveCheckedIPAddressIsFree"/>
        /// property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_haveCheckedIPAddressFreePropertyChangedEventArgs =
            new PropertyChangedEventArgs("HaveCheckedIPAddressIsFree");

        /// <summary>
        /// Event args for the <see cref="IPAddressIsFree"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_ipAddressIsFreePropertyChangedEventArgs =
            new PropertyChangedEventArgs("IPAddressIsFree");

        /// <summary>
        /// Event args for the <see cref="AssociatedDevice"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_associatedDevicePropertyChangedEventArgs =
            new PropertyChangedEventArgs("AssociatedDevice");

        /// <summary>
        /// Event args for the <see cref="ProgressViewModel"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_progressViewModelPropertyChangedEventArgs =
            new PropertyChangedEventArgs("ProgressViewModel");

        /// <summary>
        /// Event args for the <see cref="AllowClose"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_allowClosePropertyChangedEventArgs =
            new PropertyChangedEventArgs("AllowClose");

        /// <summary>
        /// The <see cref="EthernetService"/> for the Tartan network
        /// on which the device exists.
        /// </summary>
        private readonly EthernetService m_ethernetService;

        /// <summary>
        /// The <see cref="IDeviceNameCache"/> containing the names of
        /// aux devices by associated device.
        /// </summary>
        private readonly IDeviceNameCache m_deviceNameCache;

        /// <summary>
        /// A validation dictionary for Device data.
        /// </summary>
        private readonly Dictionary<string, List<string>> m_errors =
            new Dictionary<string, List<string>>();

        /// <summary>
        /// The <see cref="IStyledMessageBoxHelper"/> to use for any error
        /// dialogs to show to the user.
        /// </summary>
        private readonly IStyledMessageBoxHelper m_styledMessageBoxHelper;

        /// <summary>
        /// The <see cref="IDeviceViewModel"/> that is associable with the
        /// devices that is currently associated with the device when this
        /// <see cref="EditPropertiesOnDeviceViewModel"/> was created.
        /// </summary>
        private readonly IDeviceViewModel m_currentAssociatedDevice;

        /// <summary>
        /// The subnet mask of the device when this
        /// <see cref="EditPropertiesOnDeviceViewModel"/> was created.
        /// </summary>
        private readonly IPAddress m_currentSubnetMask;

        /// <summary>
        /// Backing field for the <see cref="Name"/> property.
        /// </summary>
        private string m_name;

        /// <summary>
        /// Backing field for the <see cref="IPAddress"/> property.
        /// </summary>
        private IPAddress m_ipAddress;

        /// <summary>
        /// Backing field for the <see cref="SubnetMask"/> property.
        /// </summary>
        private IPAddress m_subnetMask;

        /// <summary>
        /// Backing field for the <see cref="AssociatedDevice"/> property.
        /// </summary>
        private IDeviceViewModel m_associatedDevice;

        /// <summary>
        /// Backing field for the <see cref="CheckingIPAddressIsFree"/>
        /// property.
        /// </summary>
        private bool m_checkingIPAddressIsFree;

        /// <summary>
        /// Backing field for the <see cref="HaveCheckedIPAddressIsFree"/>
        /// property.
        /// </summary>
        private bool m_haveCheckedIPAddressIsFree;

        /// <summary>
        /// Backing field for the <see cref="IPAddressIsFree"/> property.
        /// </summary>
        private bool m_ipAddressIsFree;

        /// <summary>
        /// Backing field for the <see cref="ProgressViewModel"/> property.
        /// </summary>
        private EditPropertiesOnDeviceProgressViewModel m_progressViewModel;

        /// <summary>
        /// Backing field for the <see cref="AllowClose"/> property.
        /// </summary>
        private bool m_allowClose;

        /// <summary>
        /// The minimum value allowed in the fourth octet of the IP
        /// address.
        /// </summary>
        private const int s_minimumFourthIPAddressOctet = 0;

        /// <summary>
        /// The timeout value used when pinging a device to test
        /// whether an IP address is already be occupied.
        /// </summary>
        private const int s_pingTimeoutMs = 1000;

        /// <summary>
        /// The maximum value allowed in the fourth octet of the IP
        /// address.
        /// </summary>
        private const int s_maximumFourthIPAddressOctet = 254;
        #endregion // Fields

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="EditPropertiesOnDeviceViewModel"/>.
        /// </summary>
        /// <param name="device">
        /// The <see cref="IEthernetDevice"/> whose properties are to be edited.
        /// </param>
        /// <param name="ethernetService">
        /// The <see cref="EthernetService"/> for the Tartan LAN on
        /// which the device currently exists.
        /// </param>
        /// <param name="deviceNameCache">
        /// The <see cref="IDeviceNameCache"/> containing the names of
        /// aux devices by associated device.
        /// </param>
        /// <param name="associableDevices">
        /// All those <see cref="DeviceViewModel"/>s that are part of the
        /// currently selected device group and that are not auxiliary
        /// devices themselves, and so can be associated with the aux
        /// device that is being managed by this
        /// <see cref="EditPropertiesOnDeviceViewModel"/>.
        /// </param>
        /// <param name="groupBy">
        /// The <see cref="DeviceOrdering"/> that describes how the
        /// <see cref="DeviceViewModel"/>s are being grouped on the devices
        /// pane.
        /// </param>
        /// <param name="sortBy">
        /// The <see cref="DeviceOrdering"/> that describes how the
        /// <see cref="DeviceViewModel"/>s are being sorted on the devices
        /// pane.
        /// </param>
        /// <param name="sortDirection">
        /// The <see cref="SortDirection"/> of the
        /// <see cref="DeviceViewModel"/>s are being sorted on the devices
        /// pane.
        /// </param>
        /// <param name="styledMessageBoxHelper">
        /// The <see cref="IStyledMessageBoxHelper"/> to use for any
        /// error dialogs to show to the user.
        /// </param>
        public EditPropertiesOnDeviceViewModel(
            IEthernetDevice device,
            EthernetService ethernetService,
            IDeviceNameCache deviceNameCache,
            IEnumerable<DeviceViewModel> associableDevices,
            DeviceOrdering groupBy,
            DeviceOrdering sortBy,
            SortDirection sortDirection,
            IStyledMessageBoxHelper styledMessageBoxHelper)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (ethernetService == null)
            {
                throw new ArgumentNullException("ethernetService");
            }

            m_styledMessageBoxHelper = styledMessageBoxHelper
                ?? throw new ArgumentNullException(
                    nameof(styledMessageBoxHelper));

            Device = device;
            Device.IsConnectedChanged += Device_IsConnectedChanged;
            m_ethernetService = ethernetService;
            // Only discovery devices can be selected, although the original association below is
            // searched in the full, unfiltered list.
            AssociableDevices =
                new ObservableCollection<IDeviceViewModel>(
                    associableDevices.Where(d => d.Device.IsDiscoveryDevice));
            IAuxiliaryDevice aux = device as IAuxiliaryDevice;
            if (aux != null)
            {
                // The current association is matched on both the metafile name and the serial
                // number, so a unit with the same name and a different serial does not count as a
                // match.
                m_currentAssociatedDevice = associableDevices.FirstOrDefault(
                    d => d.Device.Key?.MetafileName
                        == aux.AssociatedDeviceName
                    && d.SerialNumber
                        == aux.AssociatedDeviceSerialNumber);

                // if the aux is associated device could not be found,
                // then add it as missing just to make sure no data is
                // lost
                if (m_currentAssociatedDevice == null)
                {
                    // A placeholder entry keeps the existing association selectable and unchanged,
                    // so opening and confirming the dialog does not silently drop it.
                    DeviceKey key =
                        new DeviceKey(
                            aux.AssociatedDeviceName,
                            string.Empty,
                            aux.AssociatedDeviceSerialNumber,
                            false);
                    // With no associated name, the placeholder shows the "no associated device"
                    // text; otherwise the cache supplies a display name, falling back to the raw
                    // metadata name.
                    string productName =
                        (!string.IsNullOrEmpty(aux.AssociatedDeviceName))
                            ? (null != deviceNameCache) ?
                                deviceNameCache.GetDeviceName(
                                    key.MetadataName)
                                : key.MetadataName
                            : DevicesResources.Text_NoAssociatedDevice;
                    m_currentAssociatedDevice =
                        new UnknownAssociableDeviceViewModel(
                            key,
                            productName,
                            aux.AssociatedDeviceSerialNumber);
                    AssociableDevices.Add(m_currentAssociatedDevice);
                }
            }

            m_deviceNameCache = deviceNameCache;

            IList<IComparer<IDeviceViewModel>> associableDevicesComparers =
                new List<IComparer<IDeviceViewModel>>
                {
                    GetComparerFromDeviceOrdering(groupBy, sortDirection),
                    GetComparerFromDeviceOrdering(sortBy, sortDirection)
                };
            ((ListCollectionView)CollectionViewSource.GetDefaultView(
                    AssociableDevices)).CustomSort =
                new CompoundComparer<IDeviceViewModel>(
                    associableDevicesComparers);

            m_ipAddress = Device.NetworkAddress;
            // Under subnet discovery only the fourth octet can be edited: the first three are
            // fixed in FixedPartOfIPAddress and the mask is the fixed default, which is why the
            // SubnetMask setter throws in this mode.
            if (DiscoveryOptions.UseSubnetDiscovery)
            {
                byte[] address = m_ipAddress.GetAddressBytes();
                FixedPartOfIPAddress =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}.{1}.{2}.",
                        address[0],
                        address[1],
                        address[2]);
                m_subnetMask = NetworkConfiguration.DefaultIPAddresses.PiSubnetMask;
            }
            else
            {
                // The mask is taken from a computer adapter on the device's subnet; if none is
                // found, a mask is guessed from the address.
                m_subnetMask = FindSubnetMaskFromMatchingComputerInterface()
                    ?? IPAddressExtensions.GuessSubnetMask(this.IPAddress);
            }
            // The original mask is captured after the choice above, so CanChangeIPAddress compares
            // against whatever mask was shown at the start.
            m_currentSubnetMask = m_subnetMask;
            m_name = Device.Id;
            m_associatedDevice = m_currentAssociatedDevice;

            CheckIPAddressIsFreeCommand =
                new ParameterlessCommand(CheckIPAddressIsFree);
            UpdateDevicePropertiesCommand =
                new ParameterlessCommand(UpdateDeviceProperties);

            // Commands start out disabled until a value differs from the device's current state.
            UpdateCanExecuteCommands();

            AllowClose = true;
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Setting this to null also unsubscribes from and disposes any running progress
                // view model.
                ProgressViewModel = null;
                if (null != Device)
                {
                    // Unsubscribing stops the device, which can outlive the dialog, from keeping
                    // this view model alive through its event.
                    Device.IsConnectedChanged -= Device_IsConnectedChanged;
                    Device = null;
                }
                AssociableDevices = null;
            }
        }

        /// <summary>
        /// The <see cref="IEthernetDevice"/> whose properties are to be
        /// edited.
        /// </summary>
        public IEthernetDevice Device
        {
            get;
            private set;
        }

        /// <summary>
        /// The collection of all <see cref="IDeviceViewModel"/>s that belong
        /// to the currently selected device group and that are discovery
        /// devices themselves, and so can be associated with the aux
        /// device that is being managed by this
        /// <see cref="EditPropertiesOnDeviceViewModel"/>.
        /// </summary>
        public ObservableCollection<IDeviceViewModel> AssociableDevices
        {
            get;
            private set;
        }

        /// <summary>
        /// The name of the device that is being edited.
        /// </summary>
        public string Name
        {
            get
            {
                return this.m_name;
            }
            set
            {
                if (this.Set(s_namePropertyChangedEventArgs, ref this.m_name, value))
                {
                    ValidateName();
                    UpdateCanExecuteCommands();
                }
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether
        /// <see cref="DordaVio.Toolset.Ethernet.IEthernetDevice.Rename(System.String,System.TimeSpan)"/>
        /// can, and should, be invoked.
        /// </summary>
        private bool CanRenameDevice
        {
            get
            {
                List<string> nameErrors;
                m_errors.TryGetValue("Name", out nameErrors);
                // A name still carrying validation errors cannot be sent, even if it differs from
                // the device's current Id.
                return this.Device.IsConnected
                    && this.Device.SupportsRename
                    && this.Name != this.Device.Id
                    && (nameErrors == null || !nameErrors.Any());
            }
        }

        /// <summary>
        /// The first three octets of the IP address as a string.
        /// </summary>
        public string FixedPartOfIPAddress
        {
            get;
        }

        /// <summary>
        /// The fourth octet of <see cref="P:IPAddress"/>, which the user
        /// can edit.
        /// </summary>
        public byte FourthIPAddressOctet
        {
            get
            {
                // This assumes an IPv4 address; for IPv4 index 3 is the last octet.
                return this.m_ipAddress.GetAddressBytes()[3];
            }
            set
            {
                // GetAddressBytes returns a copy, so the new address is built from a modified
                // array and goes through the IPAddress setter to raise its notifications.
                byte[] address = m_ipAddress.GetAddressBytes();
                address[3] = value;
                IPAddress = new IPAddress(address);
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether
        /// <see cref="DordaVio.Toolset.Ethernet.IEthernetDevice.ChangeIpAddress(System.Net.IPAddress,System.Net.IPAddress,System.TimeSpan)"/>
        /// can, and should, be invoked.
        /// </summary>
        private bool CanChangeIPAddress
        {
            get
            {
                // A changed mask alone also counts as a change; when the original mask is null the
                // ?. makes the comparison false, so only an address change enables this.
                return this.Device.IsConnected
                    && this.Device.SupportsNetworkAddressChange
                    && (!this.Device.NetworkAddress.Equals(this.IPAddress)
                        || (this.m_currentSubnetMask?.Equals(this.SubnetMask) == false));
            }
        }

        /// <summary>
        /// The IP Address being edited.
        /// </summary>
        /// <remarks>
        /// This is not the IP address that the user actually edits.
        /// See <see cref="P:FourthIPAddressOctet"/>.
        /// </remarks>
        public IPAddress IPAddress
        {
            get
            {
                return this.m_ipAddress;
            }
            set
            {
                if (this.Set(s_ipAddressPropertyChangedEventArgs, ref this.m_ipAddress, value))
                {
                    // Any earlier free-address result belongs to the old address, so it is cleared
                    // whenever the address changes.
                    this.HaveCheckedIPAddressIsFree = false;
                    this.OnPropertyChanged(s_fourthIpAddressOctetPropertyChangedEventArgs);
                    this.OnPropertyChanged(s_canCheckIPAddressFreePropertyChangedEventArgs);
                    this.UpdateCanExecuteCommands();
                }
            }
        }
        
        /// <summary>
        /// The minimum value allowed in the fourth octet of the IP
        /// address.
        /// </summary>
        public static int MinimumFourthIPAddressOctet
        {
            get
            {
                return s_minimumFourthIPAddressOctet;
            }
        }
        
        /// <summary>
        /// The maximum value allowed in the fourth octet of the IP
        /// address.
        /// </summary>
        public static int MaximumFourthIPAddressOctet
        {
            get
            {
                return s_maximumFourthIPAddressOctet;
            }
        }

        /// <summary>
        /// The IP Subnet being edited.
        /// </summary>
        public IPAddress SubnetMask
        {
            get
            {
                return this.m_subnetMask;
            }
            set
            {
                if (DiscoveryOptions.UseSubnetDiscovery)
                {
                    throw new InvalidOperationException(
                        "Subnet mask can only be configured if we are not using subnet discovery.");
                }

                if (this.Set(s_subnetMaskPropertyChangedEventArgs, ref this.m_subnetMask, value))
                {
                    this.ValidateSubnet();
                    UpdateCanExecuteCommands();
                }
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether the IP address listed in
        /// the <see cref="P:IPAddress"/> property is currently being
        /// checked to see if it is free.
        /// </summary>
        public bool CheckingIPAddressIsFree
        {
            get
            {
                return this.m_checkingIPAddressIsFree;
            }
            private set
            {
                if (this.Set(s_checkingIPAddressFreePropertyChangedEventArgs, ref this.m_checkingIPAddressIsFree, value))
                {
                    this.OnPropertyChanged(s_canCheckIPAddressFreePropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether the IP address listed in
        /// the <see cref="P:IPAddress"/> property has been checked
        /// to see if it is free.
        /// </summary>
        public bool HaveCheckedIPAddressIsFree
        {
            get
            {
                return this.m_haveCheckedIPAddressIsFree;
            }
            private set
            {
                this.Set(s_haveCheckedIPAddressFreePropertyChangedEventArgs, ref this.m_haveCheckedIPAddressIsFree, value);
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether the IP address listed in
        /// the <see cref="P:IPAddress"/> property was free the last
        /// time it was checked by calling
        /// <see cref="M:CheckIPAddressIsFree()"/>.
        /// </summary>
        public bool IPAddressIsFree
        {
            get
            {
                return this.m_ipAddressIsFree;
            }
            private set
            {
                this.Set(s_ipAddressIsFreePropertyChangedEventArgs, ref this.m_ipAddressIsFree, value);
            }
        }

        /// <summary>
        /// The device to which the device being edited is to be
        /// associated.
        /// </summary>
        public IDeviceViewModel AssociatedDevice
        {
            get
            {
                return this.m_associatedDevice;
            }
            set
            {
                if (this.Set(s_associatedDevicePropertyChangedEventArgs, ref this.m_associatedDevice, value))
                {
                    // Whether a name is reserved could depend on the associated device, so the
                    // name is checked again whenever the selection changes.
                    ValidateName();
                    UpdateCanExecuteCommands();
                }
            }
        }
        /// <summary>
        /// Gets a boolean indicating whether
        /// <see cref="DordaVio.Toolset.Ethernet.IEthernetDevice.AssociateWithDevice(DordaVio.Toolset.Ethernet.DeviceKey,System.TimeSpan)"/>
        /// can, and should, be invoked.
        /// </summary>
        private bool CanAssociateDevice
        {
            get
            {
                return this.Device.IsConnected
                    && this.Device.SupportsAssociation
                    && (this.AssociatedDevice != this.m_currentAssociatedDevice);
            }
        }

        /// <summary>
        /// The progress monitoring view model used when a command to
        /// update the device is invoked.
        /// </summary>
        public EditPropertiesOnDeviceProgressViewModel ProgressViewModel
        {
            get
            {
                return this.m_progressViewModel;
            }
            private set
            {
                if (this.m_progressViewModel != null)
                {
                    this.m_progressViewModel.IsInProgressChanged -= m_progressViewModel_IsInProgressChanged;
                    this.m_progressViewModel.Dispose();
                }
                this.m_progressViewModel = value;
                if (this.m_progressViewModel != null)
                {
                    this.m_progressViewModel.IsInProgressChanged += m_progressViewModel_IsInProgressChanged;
                }
                this.OnPropertyChanged(s_progressViewModelPropertyChangedEventArgs);
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether the dialog hosting the
        /// view for this view model can be closed and should be
        /// closable.
        /// </summary>
        public bool AllowClose
        {
            get
            {
                return this.m_allowClose;
            }
            private set
            {
                this.Set(s_allowClosePropertyChangedEventArgs, ref this.m_allowClose, value);
            }
        }

        /// <summary>
        /// The <see cref="System.Windows.Window"/> that is displaying
        /// the view for this view model.
        /// </summary>
        /// <remarks>
        /// This is not always set.
        /// </remarks>
        public Window View
        {
            get;
            internal set;
        }

        /// <summary>
        /// The <see cref="ICommand"/> that tests if the IP address in
        /// the <see cref="P:IPAddress"/> property is already in use, by
        /// pinging it.  Feedback on the status is available via
        /// the <see cref="P:CheckingIPAddressIsFree"/>,
        /// <see cref="P:HaveCheckedIPAddressIsFree"/> and
        /// <see cref="P:IPAddressIsFree"/> properties.
        /// </summary>
        public ParameterlessCommand CheckIPAddressIsFreeCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Invoked when the view triggers the
        /// <see cref="P:CheckIPAddressIsFreeCommand"/> property by
        /// executing it.
        /// </summary>
        private async void CheckIPAddressIsFree()
        {
            // The guard also blocks a second check while one is running, because
            // CanCheckIPAddressIsFree is false while CheckingIPAddressIsFree is true.
            if (this.CanCheckIPAddressIsFree)
            {
                this.HaveCheckedIPAddressIsFree = false;
                this.CheckingIPAddressIsFree = true;
                // Pinging takes seconds, so it runs off the UI thread; the properties are set
                // after the await, back on the calling context.
                IPAddress checkedAddress = this.IPAddress;
                bool result =
                    await Task.Run(() => { return CanPing(checkedAddress); });
                this.CheckingIPAddressIsFree = false;
                // A result is only shown if the address has not been edited while pinging.
                if (checkedAddress.Equals(this.IPAddress))
                {
                    // A reply means something already holds the address, so the address counts as free
                    // only when no ping succeeds.
                    this.IPAddressIsFree = !result;
                    this.HaveCheckedIPAddressIsFree = true;
                }
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether <see cref="CheckIPAddressIsFreeCommand"/>
        /// can, and should, be invoked.
        /// </summary>
        public bool CanCheckIPAddressIsFree
        {
            get
            {
                byte fourthOctet = this.FourthIPAddressOctet;
                // The fourth octet is a byte, so the minimum test of 0 always holds; the real
                // limit is 254 at the top. Rechecking the device's current address is not offered.
                return !this.CheckingIPAddressIsFree
                    && fourthOctet >= MinimumFourthIPAddressOctet
                    && fourthOctet <= MaximumFourthIPAddressOctet
                    && !this.Device.NetworkAddress.Equals(this.IPAddress);
            }
        }

        /// <summary>
        /// The <see cref="ICommand"/> that updates the properties of the
        /// device being edited, by updating its device identifier,
        /// IP address and subnet mask.
        /// </summary>
        public ParameterlessCommand UpdateDevicePropertiesCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Invoked when the view triggers the
        /// <see cref="P:UpdateDevicePropertiesCommand"/> property by
        /// executing it.
        /// </summary>
        private void UpdateDeviceProperties()
        {
            if (this.CanUpdateDeviceProperties)
            {
                bool warning_OK = true;
                // The adapter warnings are shown only when the address or mask will actually
                // change; declining either warning cancels the whole update, including a rename or
                // association.
                if (CanChangeIPAddress)
                {
                    // This search uses the edited IPAddress, so it looks for a computer adapter on
                    // the new address's subnet.
                    IPAddress subnetMask = FindSubnetMaskFromMatchingComputerInterface();
                    if (null == subnetMask)
                    {
                        string warning =
                            string.Format(
                                CultureInfo.CurrentCulture,
                                DevicesResources.Warning_IPAddressNotOnLAN,
                                this.IPAddress,
                                this.SubnetMask);

                        var result =
                            m_styledMessageBoxHelper.Show(
                                this.View,
                                warning,
                                DevicesResources.Title_CheckIPAddress,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Exclamation,
                                MessageBoxResult.No);
                        warning_OK = (result == MessageBoxResult.Yes);
                    }
                    else if (!subnetMask.Equals(this.SubnetMask))
                    {
                        string warning =
                            string.Format(
                                CultureInfo.CurrentCulture,
                                DevicesResources.Warning_SubnetMaskMismatch,
                                this.IPAddress,
                                this.SubnetMask);

                        var result =
                            m_styledMessageBoxHelper.Show(
                                this.View,
                                warning,
                                DevicesResources.Title_CheckSubnetMask,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Exclamation,
                                MessageBoxResult.No);
                        warning_OK = (result == MessageBoxResult.Yes);
                    }
                }
                if (warning_OK)
                {
                    // The dialog cannot close until the progress view model reports it is no
                    // longer in progress.
                    AllowClose = false;
                    // Each change that is not wanted or not possible is passed as null, so the
                    // progress view model performs only the requested operations.
                    ProgressViewModel = new EditPropertiesOnDeviceProgressViewModel(
                        m_ethernetService,
                        Device,
                        CanRenameDevice ? Name : null,
                        CanChangeIPAddress ? IPAddress : null,
                        CanChangeIPAddress ? SubnetMask : null,
                        CanAssociateDevice && AssociatedDevice != null ? AssociatedDevice.DeviceKey as DeviceKey : null,
                        s_waitTimeBeforeReset);
                    ProgressViewModel.UpdateDevice();
                }
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether
        /// <see cref="M:UpdateDeviceProperties()"/> can,
        /// and should, be invoked.
        /// </summary>
        private bool CanUpdateDeviceProperties
        {
            get
            {
                // Any validation error, for the name or the mask, blocks the whole update even if
                // only the association changed.
                return !HasErrors
                    && (this.CanRenameDevice
                    || this.CanChangeIPAddress
                    || this.CanAssociateDevice);
            }
        }

        /// <summary>
        /// Checks whether the <see cref="CheckIPAddressIsFreeCommand"/>
        /// and <see cref="UpdateDevicePropertiesCommand"/> properties
        /// are disabled for execution or not.
        /// </summary>
        private void UpdateCanExecuteCommands()
        {
            this.CheckIPAddressIsFreeCommand.IsExecuteDisabled =
                !this.CanCheckIPAddressIsFree;
            this.UpdateDevicePropertiesCommand.IsExecuteDisabled =
                !this.CanUpdateDeviceProperties;
        }

        private void Device_IsConnectedChanged(object sender, EventArgs e)
        {
            // While an update is in progress, connection changes caused by the device resetting
            // leave the command states alone.
            if (this.ProgressViewModel == null)
            {
                UpdateCanExecuteCommands();
            }
        }

        /// <summary>
        /// Test if the given IP address is currently in use on a device
        /// attached to the local computer.
        /// </summary>
        /// <param name="address">
        /// The <see cref="IPAddress"/> to test.
        /// </param>
        /// <returns>
        /// <c>true</c> if a <see cref="Ping"/> is received from the specified
        /// <paramref name="address"/>, or <c>false</c> if not.
        /// </returns>
        private static bool CanPing(IPAddress address)
        {
            bool canPing = false;
            using (Ping ping = new Ping())
            {
                // Ping at least once, and keep pinging until we see if anything
                // is alive at the address until we finally give up because
                // nothing is home, and we're blisteringly impatient.
                var start = DateTime.UtcNow;
                var pingDuration = new TimeSpan();
                do
                {
                    PingReply reply = null;
                    try
                    {
                        // A PingException is treated like a missing reply, so an unreachable or
                        // malformed target counts as free.
                        reply = ping.Send(address, s_pingTimeoutMs, s_pingData);
                    }
                    catch (PingException)
                    {
                    }
                    var now = DateTime.UtcNow;
                    if ((reply != null) && (reply.Status == IPStatus.Success))
                    {
                        canPing = true;
                        break;
                    }
                    // The elapsed time is measured after the send, so the loop always makes at
                    // least one attempt before checking the limit.
                    pingDuration = now - start;
                }
                while (pingDuration < s_maxPingDuration);
            }
            return canPing;
        }

        private void m_progressViewModel_IsInProgressChanged(object sender, EventArgs e)
        {
            // Closing is blocked while the device is being updated so the operation cannot be
            // abandoned partway.
            this.AllowClose = !m_progressViewModel.IsInProgress;
        }

        /// <summary>
        /// Returns a new <see cref="IComparer{IDeviceViewModel}"/> from
        /// a specified <see cref="DeviceOrdering"/> and
        /// <see cref="SortDirection"/>.
        /// </summary>
        /// <param name="deviceOrdering">
        /// The <see cref="DeviceOrdering"/> for which a
        /// <see cref="IComparer{IDeviceViewModel}"/> is required.
        /// </param>
        /// <param name="sortDirection">
        /// The <see cref="SortDirection"/> for which a
        /// <see cref="IComparer{IDeviceViewModel}"/> is required.
        /// </param>
        /// <returns>
        /// A new <see cref="IComparer{IDeviceViewModel}"/> from
        /// a specified <see cref="DeviceOrdering"/> and
        /// <see cref="SortDirection"/>.
        /// </returns>
        private static IComparer<IDeviceViewModel> GetComparerFromDeviceOrdering(
            DeviceOrdering deviceOrdering,
            SortDirection sortDirection)
        {
            bool ascending = sortDirection == SortDirection.Ascending;
            switch (deviceOrdering)
            {
                case DeviceOrdering.Product:
                    return new NaturalStringComparer<IDeviceViewModel>(vm => vm.Product, ascending);

                case DeviceOrdering.Id:
                    return new NaturalStringComparer<IDeviceViewModel>(vm => vm.Id, ascending);

                case DeviceOrdering.Name:
                    return new NaturalStringComparer<IDeviceViewModel>(vm => vm.OffloadName, ascending);

                case DeviceOrdering.Category:
                    return new NaturalStringComparer<IDeviceViewModel>(vm => vm.Category, ascending);

                case DeviceOrdering.SerialNumber:
                    return new IntegerComparer<IDeviceViewModel>(vm => vm.SerialNumber, ascending);

                default:
                    throw new UnexpectedEnumValueException(
                        "deviceOrdering",
                        (int)deviceOrdering,
                        typeof(DeviceOrdering));
            }
        }

        /// <summary>
        /// Attepts to find the subnet mask of the local interface adapter that
        /// has an address in the same subnet as the address of the device
        /// associated with this
        /// <see cref="EditPropertiesOnDeviceViewModel"/>.
        /// </summary>
        /// <returns>
        /// The subnet mask of the local adapter that shares the same subnet as
        /// the address of the device associated with this
        /// <see cref="EditPropertiesOnDeviceViewModel"/> or null if one could
        /// not be found.
        /// </returns>
        private IPAddress FindSubnetMaskFromMatchingComputerInterface()
        {
            IPAddress subnetMask = null;
            byte[] ipAddress1Bytes = this.IPAddress.GetAddressBytes();
            foreach (var adapter in AdapterBindingCollection.Instance)
            {
                foreach (var ipAddressPair in adapter.IPAddressPairs)
                {
                    // The first matching address across all adapters wins, and both loops stop
                    // once it is found.
                    if (IsInSameSubnet(ipAddress1Bytes, ipAddressPair.IPAddress, ipAddressPair.SubnetMask))
                    {
                        subnetMask = ipAddressPair.SubnetMask;
                        break;
                    }
                }
                if (subnetMask != null)
                {
                    break;
                }
            }
            return subnetMask;
        }

        /// <summary>
        /// Returns a boolean indicating whether the specified IP addresses are
        /// in the same subnet as defined by the specified subnet mask.
        /// </summary>
        /// <param name="ipAddress1Bytes">
        /// The address bytes for the first of the two IP addresses being tested.
        /// </param>
        /// <param name="address2">
        /// The second of the two IP addresses being tested.
        /// </param>
        /// <param name="subnetMask">
        /// The subnet mask.
        /// </param>
        /// <returns>
        /// <c>true</c> if the IP addresses are in the same subnet as defined by
        /// the specified subnet mask or <c>false</c> if they are not.
        /// </returns>
        private static bool IsInSameSubnet(byte[] ipAddress1Bytes, IPAddress address2, IPAddress subnetMask)
        {
            byte[] ipAddress2Bytes = address2.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();
            int byteLength = subnetMaskBytes.Length;
            bool inSameSubnet = true;
            // Addresses whose length differs from the mask's, such as an IPv4 address beside an
            // IPv6 mask, never count as in the same subnet.
            if (ipAddress1Bytes.Length == byteLength
             && ipAddress2Bytes.Length == byteLength)
            {
                for (int i = 0; inSameSubnet && i < byteLength; i++)
                {
                    inSameSubnet = (ipAddress1Bytes[i] & subnetMaskBytes[i])
                                == (ipAddress2Bytes[i] & subnetMaskBytes[i]);
                }
            }
            else
            {
                inSameSubnet = false;
            }
            return inSameSubnet;
        }

        /// <summary>
        /// Validates the name and subnet mask of this view model.
        /// </summary>
        protected virtual void OnValidate()
        {
            this.ValidateName();
            this.ValidateSubnet();
        }

        /// <summary>
        /// Validates the subnet proprty.
        /// </summary>
        private void ValidateSubnet()
        {
            // Under subnet discovery the mask is fixed, so no mask errors are recorded.
            if (!DiscoveryOptions.UseSubnetDiscovery)
            {
                RemoveErrors("SubnetMask");
                if (!IPAddressExtensions.IsSubnetMaskValidForDevices(SubnetMask))
                {
                    AddError("SubnetMask", DevicesResources.Error_NotValidSubnetMask);
                }
            }
        }

        /// <summary>
        /// Validates the <see cref="Name"/> property.
        /// </summary>
        private void ValidateName()
        {
            RemoveErrors("Name");
            if (string.IsNullOrEmpty(this.m_name))
            {
                this.AddError("Name", DevicesResources.Error_AuxiliaryDeviceNameEmpty);
            }
            else
            {
                Match nameMatch = s_nameValidation.Match(this.m_name);
                // The regex is anchored with ^ and $, so the length comparison is a second guard
                // that only matters if the pattern loses its anchors.
                if (!nameMatch.Success
                 || (nameMatch.Success && nameMatch.Length != this.m_name.Length))
                {
                    this.AddError("Name", DevicesResources.Error_AuxiliaryDeviceNameInvalid);
                }
                else if (this.Device is IAuxiliaryDevice device)
                {
                    // An auxiliary device may not take a name already held by another device
                    // attached to the same main unit; a missing cache skips this check.
                    var associatedNames = m_deviceNameCache?.GetAncillaryDeviceNames(device.AssociatedDeviceName);
                    if (associatedNames != null && associatedNames.Any(n => n == m_name))
                    {
                        this.AddError("Name", DevicesResources.Error_AuxiliaryDeviceNameReserved);
                    }
                }
            }
        }

        #region INotifyDataErrors
        protected void AddError(string propertyName, string error)
        {
            if (!this.m_errors.ContainsKey(propertyName))
            {
                this.m_errors[propertyName] = new List<string>();
            }

            if (!this.m_errors[propertyName].Contains(error))
            {
                // Errors are inserted at the front, so the newest error is listed first; the same
                // text is never stored twice.
                this.m_errors[propertyName].Insert(0, error);
                this.OnErrorsChanged(propertyName);
            }
        }

        protected void RemoveErrors(string propertyName)
        {
            if (this.m_errors.ContainsKey(propertyName))
            {
                // Removing the key leaves HasErrors false when no other property has errors,
                // because HasErrors only checks whether any key exists.
                this.m_errors.Remove(propertyName);
                this.OnErrorsChanged(propertyName);
            }
        }

        protected void OnErrorsChanged(string propertyName)
        {
            if (ErrorsChanged != null)
            {
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
            }
            // HasErrors is derived from m_errors, so its change is raised on every error change.
            this.OnPropertyChanged(new PropertyChangedEventArgs("HasErrors"));
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName) || !this.m_errors.ContainsKey(propertyName))
            {
                // A null or empty name asks for object-level errors, and this model records none.
                return Enumerable.Empty<string>();
            }
            else
            {
                return this.m_errors[propertyName];
            }
        }

        public bool HasErrors => m_errors.Any();
        #endregion
    }
}
