/*
 * Backs the device list section of the shell. It wraps the Ethernet service's devices and
 * auxiliary devices in a DeviceViewModelCollection and exposes them through a WPF
 * ListCollectionView whose grouping and sort order come from persisted user settings. It also
 * tracks the selected devices, selected groups and expanded groups that the view binds to. Events
 * from the collection and from each device view model flow into handlers that resubscribe
 * per-device events, refresh ordering, recompute command enablement and re-evaluate the firmware
 * update notice. Commands add, remove and activate devices and open modal dialogs for variant
 * change, property editing, firmware update, connection testing and firmware import. The
 * constructor wires these parts in a fixed order, and Dispose undoes its subscriptions.
 */
using Qualefen.Chp.Communication;
using DordaVio.Toolset;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Ethernet.CodeLoading;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// ViewModel for the section containing the device list View
    /// </summary>
    public partial class DevicesSectionViewModel : DisposableNotifyPropertyChangedBase
    {
        /// <summary>
        /// Source name given to the diagnostic log entries written during construction.
        /// </summary>
        private static string s_source = nameof(DevicesSectionViewModel);
        /// <summary>
        /// These event argument instances are created once and reused for every change
        /// notification, so raising a notification allocates nothing.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_activeDeviceViewModelChangedArgs = new PropertyChangedEventArgs(nameof(ActiveDeviceViewModel));
        private static readonly PropertyChangedEventArgs s_selectedGroupsChangedArgs = new PropertyChangedEventArgs(nameof(SelectedGroups));
        private static readonly PropertyChangedEventArgs s_groupByChangedEventArgs = new PropertyChangedEventArgs(nameof(GroupBy));
        private static readonly PropertyChangedEventArgs s_sortByChangedEventArgs = new PropertyChangedEventArgs(nameof(SortBy));
        private static readonly PropertyChangedEventArgs s_sortDirectionChangedEventArgs = new PropertyChangedEventArgs(nameof(SortDirection));
        private static readonly PropertyChangedEventArgs s_areFirmwareUpdatesAvailableChangedEventArgs = new PropertyChangedEventArgs(nameof(AreFirmwareUpdatesAvailable));
        private static readonly PropertyChangedEventArgs s_firmwareUpdateTextChangedEventArgs = new PropertyChangedEventArgs(nameof(FirmwareUpdateText));

        /// <summary>
        /// Default WPF view over Devices. It holds the group description and the CustomSort
        /// comparer, and its CurrentItem drives command enablement. It is set to null on dispose,
        /// which is why RefreshView and UpdateCanExecuteDeviceCommands reach it through the
        /// null-conditional operator.
        /// </summary>
        private ListCollectionView m_devicesCollectionView;
        private readonly ICommsManager m_commsManager;
        private readonly IDeviceNameCache m_deviceNameCache;
        private readonly EthernetService m_ethernetService;
        private readonly DeviceImageCache m_deviceImageCache;
        private readonly IStyledMessageBoxHelper m_styledMessageBoxHelper;
        private readonly CodePackageCache m_codePackageCache;
        /// <summary>
        /// Backing field for AreFirmwareUpdatesAvailable; it is written only by
        /// CheckForFirmwareUpdates, through the property.
        /// </summary>
        private bool m_areFirmwareUpdatesAvailable;
        private string m_firmwareUpdateText;
        #region Add device ViewModel

        /// <summary>
        /// Gets the ViewModel that is responsible for adding devices
        /// </summary>
        public IAddDeviceViewModel AddDeviceViewModel
        {
            get;
            private set;
        }

        #endregion

        #region SelectedDevices

        /// <summary>
        /// Gets the currently selected devices
        /// </summary>
        public ObservableCollection<IDeviceViewModel> SelectedDevices
        {
            // Assigned once in the constructor. Every change raises
            // SelectedDevices_CollectionChanged, which recomputes command flags, selected groups
            // and the firmware notice text.
            get;
            private set;
        }

        /// <summary>
        /// Selects the specified <see cref="DeviceViewModel"/>
        /// </summary>
        /// <param name="deviceVM">The <see cref="DeviceViewModel"/> to select, or null to deselect all</param>
        public void SelectDevice(IDeviceViewModel deviceVM)
        {
            // A null argument leaves the current selection untouched. Otherwise the selection is
            // replaced by the single device. Clear and Add each raise CollectionChanged, so
            // SelectedDevices_CollectionChanged runs for both steps. The device's group key is
            // then added to ExpandedGroups.
            if (deviceVM != null)
            {
                SelectedDevices.Clear();
                SelectedDevices.Add(deviceVM);
                UpdateFirmwareUpdateText();
                ExpandGroup(GetDeviceGroupingValue(deviceVM));
            }
        }

        /// <summary>
        /// Sets <see cref="SelectedDevices"/> to the newly activated <see cref="Devices"/>.ActiveDeviceViewModel
        /// </summary>
        private void Devices_ActiveDeviceViewModelChanged(object sender, EventArgs e)
        {
            // The property notification is raised before selecting. Because SelectDevice ignores
            // null, losing the active device keeps the previous selection.
            this.OnPropertyChanged(s_activeDeviceViewModelChangedArgs);
            SelectDevice(Devices.ActiveDeviceViewModel);
        }

        /// <summary>
        /// Selects the device that most appropriately matches the current status of the environment.
        /// </summary>
        private void SelectMostAppropriateDevice()
        {
            // Choice order: the active device if it is connected; else the last connected device,
            // which also becomes the comms manager's active device; else the active device even if
            // disconnected; else the last device of any kind. With no devices nothing is selected.
            // Only DeviceViewModel items count as connected candidates, so auxiliary devices are
            // reached only through the later fallbacks. The query is lazy and is re-run by each
            // Any, Contains and Last call.
            IEnumerable<DeviceViewModel> connectedDeviceVMs = Devices
                .OfType<DeviceViewModel>()
                .Where(d => d.Device.IsConnected);

            if (connectedDeviceVMs.Any())
            {
                if (connectedDeviceVMs.Contains(ActiveDeviceViewModel))
                {
                    SelectDevice(ActiveDeviceViewModel);
                }
                else
                {
                    // Example: with connected devices A, B and C in collection order and an active
                    // device that is not connected, C is selected and, unless it already is, made
                    // the active device.
                    DeviceViewModel newActiveDeviceVM = connectedDeviceVMs.Last();
                    SelectDevice(newActiveDeviceVM);
                    if (!newActiveDeviceVM.IsActiveDevice)
                    {
                        m_commsManager.ActiveDevice = newActiveDeviceVM.Device;
                    }
                }
            }
            else
            {
                if (ActiveDeviceViewModel != null)
                {
                    SelectDevice(ActiveDeviceViewModel);
                }
                else
                {
                    // Reached when no DeviceViewModel is connected and there is no active device,
                    // so an auxiliary device can be chosen here.
                    IDeviceViewModel deviceVM = Devices.LastOrDefault();
                    if (deviceVM != null)
                    {
                        SelectDevice(deviceVM);
                    }
                }
            }
        }
        #endregion

        #region Devices

        /// <summary>
        /// Gets the <see cref="DeviceViewModelCollection"/>
        /// </summary>
        public DeviceViewModelCollection Devices
        {
            // Set once in the constructor and cleared on dispose. Its CollectionChanging,
            // CollectionChanged and CollectionChangeCompleted events are handled below to keep
            // subscriptions and refreshes in step with each change.
            get;
            private set;
        }

        /// <summary>
        /// Keeps per-device event subscriptions in step with the collection. Removed items are
        /// unsubscribed so they no longer call back into this object; added items are subscribed
        /// and their groups expanded. The constructor subscribes the items present at creation,
        /// because this handler only sees later changes.
        /// </summary>
        private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (IDeviceViewModel vm in e.OldItems.OfType<IDeviceViewModel>())
                {
                    vm.IsFirmwareUpdateAvailableChanged -= vm_IsFirmwareUpdateAvailableChanged;
                    vm.CanUpdateFirmwareChanged -= vm_CanUpdateFirmwareChanged;
                    vm.DeviceStateChanged -= vm_DeviceStateChanged;
                    vm.OrderingPropertyChanged -= vm_OrderingPropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (IDeviceViewModel vm in e.NewItems.OfType<IDeviceViewModel>())
                {
                    vm.IsFirmwareUpdateAvailableChanged += vm_IsFirmwareUpdateAvailableChanged;
                    vm.CanUpdateFirmwareChanged += vm_CanUpdateFirmwareChanged;
                    vm.DeviceStateChanged += vm_DeviceStateChanged;
                    vm.OrderingPropertyChanged += vm_OrderingPropertyChanged;
                    ExpandGroup(GetDeviceGroupingValue(vm));
                }
            }

            // The add-device view is shown whenever the list has become empty. Firmware
            // availability is re-evaluated because the set of devices that may report updates has
            // changed.
            AddDeviceViewModel.IsVisible = !Devices.Any();
            CheckForFirmwareUpdates();
        }

        /// <summary>
        /// Ends the bracket opened by Devices_CollectionChanging. A refresh requested through
        /// RefreshView while the collection was changing is performed once here instead of in the
        /// middle of the change.
        /// </summary>
        private void Devices_CollectionChangeCompleted(object sender, EventArgs e)
        {
            m_inCollectionChange = false;

            if (m_refreshPending)
            {
                m_devicesCollectionView.Refresh();
                m_refreshPending = false;
            }
        }

        private void Devices_CollectionChanging(object sender, EventArgs e)
        {
            // While this flag is set, RefreshView only records that a refresh is wanted.
            m_inCollectionChange = true;
        }

        /// <summary>
        /// A device's firmware capability feeds the CanUpdateFirmware flag read by
        /// UpdateCanExecuteDeviceCommands.
        /// </summary>
        private void vm_CanUpdateFirmwareChanged(object sender, EventArgs e)
        {
            UpdateCanExecuteDeviceCommands();
        }

        private void vm_IsFirmwareUpdateAvailableChanged(object sender, EventArgs e)
        {
            CheckForFirmwareUpdates();
        }

        /// <summary>
        /// Raised when a device property used for ordering changes. The ordering named in the event
        /// arguments is checked against the current grouping and sort settings.
        /// </summary>
        private void vm_OrderingPropertyChanged(object sender, OrderingPropertyChangedEventArgs e)
        {
            UpdateAffectedOrdering(e.DeviceOrdering);
        }

        /// <summary>
        /// A device state change can alter any of the Can... flags, so all command flags are
        /// recomputed.
        /// </summary>
        private void vm_DeviceStateChanged(object sender, EventArgs e)
        {
            UpdateCanExecuteDeviceCommands();
        }

        #endregion

        #region Device Grouping

        /// <summary>
        /// Gets the value in which <see cref="Devices"/> are grouped
        /// </summary>
        public DeviceOrdering GroupBy
        {
            // Stored in user settings so the grouping survives restarts. The setter saves
            // immediately and does nothing when the value is unchanged.
            get
            {
                return Properties.Settings.Default.DeviceGrouping;
            }
            set
            {
                if (Properties.Settings.Default.DeviceGrouping != value)
                {
                    Properties.Settings.Default.DeviceGrouping = value;
                    Properties.Settings.Default.Save();
                    OnGroupByChanged();
                }
            }
        }

        private void OnGroupByChanged()
        {
            // Regrouping and the comparer both depend on GroupBy, because the comparer orders by
            // the group property before the sort property.
            UpdateGrouping();
            UpdateDeviceComparer();
            OnPropertyChanged(s_groupByChangedEventArgs);
        }

        private void UpdateGrouping()
        {
            // DeferRefresh suspends view refreshes until the using block ends, so clearing and
            // re-adding the group description causes one refresh instead of two.
            using (m_devicesCollectionView.DeferRefresh())
            {
                m_devicesCollectionView.GroupDescriptions.Clear();

                // The binding path names the IDeviceViewModel property whose value becomes the
                // group key; DeviceOrdering.Name groups by OffloadName. Any other enum value
                // throws. GetDeviceGroupingValue, DeviceMatchesGroup and
                // GetComparerFromDeviceOrdering use the same five cases and must stay in step with
                // this switch.
                string bindPath;
                switch (GroupBy)
                {
                    case DeviceOrdering.Product:
                        bindPath = nameof(IDeviceViewModel.Product);
                        break;
                    case DeviceOrdering.Id:
                        bindPath = nameof(IDeviceViewModel.Id);
                        break;
                    case DeviceOrdering.Name:
                        bindPath = nameof(IDeviceViewModel.OffloadName);
                        break;
                    case DeviceOrdering.Category:
                        bindPath = nameof(IDeviceViewModel.Category);
                        break;
                    case DeviceOrdering.SerialNumber:
                        bindPath = nameof(IDeviceViewModel.SerialNumber);
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(GroupBy), (int)GroupBy, typeof(DeviceOrdering));
                }

                m_devicesCollectionView.GroupDescriptions.Add(new PropertyGroupDescription(bindPath));
            }

            // Group keys change when the grouping property changes, so the groups of the selected
            // devices are expanded under the new keys. During construction SelectedDevices is
            // still empty, so nothing is added here even though ExpandedGroups does not exist yet.
            ExpandGroups(SelectedDevices.Select(vm => GetDeviceGroupingValue(vm)));
        }

        #endregion

        #region Device Ordering

        /// <summary>
        /// Gets the value in which devices within a group will be ordered
        /// </summary>
        public DeviceOrdering SortBy
        {
            get
            {
                // Persisted in user settings like GroupBy and saved on every real change.
                return Properties.Settings.Default.DeviceSorting;
            }
            set
            {
                if (Properties.Settings.Default.DeviceSorting != value)
                {
                    Properties.Settings.Default.DeviceSorting = value;
                    Properties.Settings.Default.Save();
                    OnSortByChanged();
                }
            }
        }

        private void OnSortByChanged()
        {
            // Sorting needs only a new comparer; the group descriptions do not depend on SortBy.
            UpdateDeviceComparer();
            OnPropertyChanged(s_sortByChangedEventArgs);
        }

        private void UpdateDeviceComparer()
        {
            // The grouping comparer is listed before the sort comparer, and both take the same
            // SortDirection, so groups and the devices inside them are ordered in one direction.
            // Example: GroupBy Category, SortBy SerialNumber and Ascending compare category names
            // first and serial numbers second. Assigning CustomSort makes the ListCollectionView
            // re-sort.
            var comparer = new CompoundComparer<IDeviceViewModel>(new List<IComparer<IDeviceViewModel>>
            {
                GetComparerFromDeviceOrdering(GroupBy),
                GetComparerFromDeviceOrdering(SortBy)
            });

            m_devicesCollectionView.CustomSort = comparer;
        }

        private IComparer<IDeviceViewModel> GetComparerFromDeviceOrdering(DeviceOrdering deviceOrdering)
        {
            // The direction is captured when each comparer is built, so a direction change takes
            // effect only when UpdateDeviceComparer creates new comparers.
            var sortAscending = SortDirection == SortDirection.Ascending;

            IComparer<IDeviceViewModel> comparer;
            switch (deviceOrdering)
            {
                case DeviceOrdering.Product:
                    // Text keys use a natural string comparer. SerialNumber is an integer and gets
                    // an integer comparer instead.
                    comparer = new NaturalStringComparer<IDeviceViewModel>(vm => vm.Product, sortAscending);
                    break;
                case DeviceOrdering.Id:
                    comparer = new NaturalStringComparer<IDeviceViewModel>(vm => vm.Id, sortAscending);
                    break;
                case DeviceOrdering.Name:
                    comparer = new NaturalStringComparer<IDeviceViewModel>(vm => vm.OffloadName, sortAscending);
                    break;
                case DeviceOrdering.Category:
                    comparer = new NaturalStringComparer<IDeviceViewModel>(vm => vm.Category, sortAscending);
                    break;
                case DeviceOrdering.SerialNumber:
                    comparer = new IntegerComparer<IDeviceViewModel>(vm => vm.SerialNumber, sortAscending);
                    break;
                default:
                    throw new UnexpectedEnumValueException(nameof(deviceOrdering), (int)deviceOrdering, typeof(DeviceOrdering));
            }

            return comparer;
        }

        /// <summary>
        /// Gets the direction in which grouped devices will be sorted and ordered
        /// </summary>
        public SortDirection SortDirection
        {
            get
            {
                // Persisted with the other ordering settings. A change rebuilds the comparers
                // because each one captures the direction when created.
                return Properties.Settings.Default.DeviceOrderingDirection;
            }
            set
            {
                if (Properties.Settings.Default.DeviceOrderingDirection != value)
                {
                    Properties.Settings.Default.DeviceOrderingDirection = value;
                    Properties.Settings.Default.Save();
                    OnSortDirectionChanged();
                }
            }
        }

        private void OnSortDirectionChanged()
        {
            UpdateDeviceComparer();
            OnPropertyChanged(s_sortDirectionChangedEventArgs);
        }

        /// <summary>
        /// Updates the ordering of devices and groups when a <see cref="DeviceOrdering"/> item has changed.
        /// </summary>
        /// <param name="ordering">The <see cref="DeviceOrdering"/> that changed</param>
        private void UpdateAffectedOrdering(DeviceOrdering ordering)
        {
            // A change to a property that is neither the grouping nor the sort key cannot move a
            // device, so no refresh is done. Otherwise a selected device may now carry a new group
            // key; that key is expanded before the view is refreshed, or before RefreshView defers
            // the refresh.
            if (GroupBy == ordering || SortBy == ordering)
            {
                ExpandGroups(SelectedDevices.Select(vm => GetDeviceGroupingValue(vm)));
                RefreshView();
            }
        }

        #endregion

        #region Firmware Update

        /// <summary>
        /// Effective dismissal time: the later of the stored dismissal time and now minus
        /// FirmwareUpdatePromptTimeoutDays. Example with a 7-day timeout: a dismissal 2 days ago is
        /// returned as is. A dismissal 10 days ago yields now minus 7 days, so an import 9 days old
        /// still does not count as new. The setter saves only when the value differs.
        /// </summary>
        private static DateTime FirmwareUpdatePromptDismissalTime
        {
            get
            {
                var timeoutDate = DateTime.UtcNow.AddDays(-Properties.Settings.Default.FirmwareUpdatePromptTimeoutDays);

                if (Properties.Settings.Default.FirmwareUpdatePromptDismissalTime <= timeoutDate)
                {
                    return timeoutDate;
                }
                else
                {
                    return Properties.Settings.Default.FirmwareUpdatePromptDismissalTime;
                }
            }
            set
            {
                if (value != Properties.Settings.Default.FirmwareUpdatePromptDismissalTime)
                {
                    Properties.Settings.Default.FirmwareUpdatePromptDismissalTime = value;
                    Properties.Settings.Default.Save();
                }
            }
        }

        private void CheckForFirmwareUpdates()
        {
            // Updates are announced only when both hold: the code package cache was imported after
            // the effective dismissal time, and at least one device reports an available update.
            AreFirmwareUpdatesAvailable = FirmwareUpdatePromptDismissalTime < m_codePackageCache.LastImportTime &&
                Devices.Any(d => d.IsFirmwareUpdateAvailable);
            UpdateFirmwareUpdateText();
        }

        /// <summary>
        /// Gets or sets whether firmware updates are available or not
        /// </summary>
        public bool AreFirmwareUpdatesAvailable
        {
            get
            {
                return m_areFirmwareUpdatesAvailable;
            }
            // Raises a change notification on every assignment, even when the value is unchanged.
            private set
            {
                m_areFirmwareUpdatesAvailable = value;
                OnPropertyChanged(s_areFirmwareUpdatesAvailableChangedEventArgs);
            }
        }

        /// <summary>
        /// Gets teh text of the firmware update notification message
        /// </summary>
        public string FirmwareUpdateText
        {
            get
            {
                return m_firmwareUpdateText;
            }
            // Like AreFirmwareUpdatesAvailable, this notifies on every assignment.
            private set
            {
                m_firmwareUpdateText = value;
                OnPropertyChanged(s_firmwareUpdateTextChangedEventArgs);
            }
        }

        /// <summary>
        /// Updates the firmware update text based on the current firmware update status
        /// </summary>
        private void UpdateFirmwareUpdateText()
        {
            // Message priority: a selected device with an update, then the active device with an
            // update, then any other device. With no updates available the text stays empty.
            var text = string.Empty;

            if (AreFirmwareUpdatesAvailable)
            {
                if (SelectedDevices.Any(d => d.IsFirmwareUpdateAvailable))
                {
                    text = Properties.Resources.Devices_SelectedDeviceHasUpdates;
                }
                else if (ActiveDeviceViewModel != null && ActiveDeviceViewModel.IsFirmwareUpdateAvailable)
                {
                    text = Properties.Resources.Devices_ActiveDeviceHasUpdates;
                }
                else
                {
                    text = Properties.Resources.Devices_OtherDevicesHaveUpdates;
                }
            }

            FirmwareUpdateText = text;
        }
        #endregion

        #region ActiveDeviceViewModel

        /// <summary>
        /// Gets the active <see cref="IDeviceViewModel"/>
        /// </summary>
        public IDeviceViewModel ActiveDeviceViewModel
        {
            get
            {
                // Forwarded from Devices. Its change notification is raised in
                // Devices_ActiveDeviceViewModelChanged, not by this getter.
                return Devices.ActiveDeviceViewModel;
            }
        }

        #endregion

        #region ExpandedGroups

        /// <summary>
        /// Gets the groups that are currently expanded
        /// </summary>
        public ObservableCollection<object> ExpandedGroups
        {
            // Holds group keys as produced by GetDeviceGroupingValue: strings for text groupings
            // and boxed integers for serial numbers. Contains compares these by value.
            get;
            private set;
        }

        private void ExpandGroup(object group)
        {
            // Duplicates are skipped so each key appears at most once, which lets the single
            // Remove in CollapseExpandGroup collapse a group.
            if (!ExpandedGroups.Contains(group))
            {
                ExpandedGroups.Add(group);
            }
        }

        private void ExpandGroups(IEnumerable<object> groups)
        {
            // Applies the ExpandGroup rule to each key, so a key repeated in the input, such as
            // two selected devices in one group, is added once.
            foreach (var group in groups)
            {
                if (!ExpandedGroups.Contains(group))
                {
                    ExpandedGroups.Add(group);
                }
            }
        }

        /// <summary>
        /// Obtains the DeviceGrouping value for a <see cref="IDeviceViewModel"/>.
        /// </summary>
        /// <param name="deviceVM">The <see cref="IDeviceViewModel"/> of which to obtain the grouping value</param>
        /// <returns>A string naming the grouping</returns>
        private object GetDeviceGroupingValue(IDeviceViewModel deviceVM)
        {
            // Returns the device's group key under the current GroupBy: a string for most
            // orderings and a boxed int for SerialNumber. The cases must match the property paths
            // in UpdateGrouping so these keys equal the view's group names.
            switch (GroupBy)
            {
                case DeviceOrdering.Product:
                    return deviceVM.Product;
                case DeviceOrdering.Id:
                    return deviceVM.Id;
                case DeviceOrdering.Name:
                    return deviceVM.OffloadName;
                case DeviceOrdering.Category:
                    return deviceVM.Category;
                case DeviceOrdering.SerialNumber:
                    return deviceVM.SerialNumber;
                default:
                    throw new UnexpectedEnumValueException(nameof(GroupBy), (int)GroupBy, typeof(DeviceOrdering));
            }
        }

        /// <summary>
        /// Determines whether a device matches a group
        /// </summary>
        /// <param name="deviceVM"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        private bool DeviceMatchesGroup(IDeviceViewModel deviceVM, object group)
        {
            // The group argument is cast according to the current GroupBy, so it must be a key
            // produced under that setting. A string key while grouping by SerialNumber fails the
            // unboxing cast. Strings are compared by value.
            switch (GroupBy)
            {
                case DeviceOrdering.Product:
                    return deviceVM.Product == (string)group;
                case DeviceOrdering.Id:
                    return deviceVM.Id == (string)group;
                case DeviceOrdering.Name:
                    return deviceVM.OffloadName == (string)group;
                case DeviceOrdering.Category:
                    return deviceVM.Category == (string)group;
                case DeviceOrdering.SerialNumber:
                    return deviceVM.SerialNumber == (int)group;
                default:
                    throw new UnexpectedEnumValueException(nameof(GroupBy), (int)GroupBy, typeof(DeviceOrdering));
            }
        }
        #endregion

        #region SelectedGroups
        /// <summary>
        /// Backing field for SelectedGroups. It is created once in the constructor and afterwards
        /// edited in place rather than replaced.
        /// </summary>
        private ObservableCollection<object> m_selectedGroups;

        /// <summary>
        /// Gets the collection of selected groups
        /// </summary>
        public ObservableCollection<object> SelectedGroups
        {
            get
            {
                return m_selectedGroups;
            }
            private set
            {
                m_selectedGroups = value;
                OnPropertyChanged(s_selectedGroupsChangedArgs);
            }
        }

        /// <summary>
        /// Makes <see cref="SelectedGroups"/> hold exactly the groups whose devices are all selected.
        /// </summary>
        private void UpdateSelectedGroups()
        {
            // Groups all devices by key and keeps the keys whose members are all selected.
            // Example: A and B in group X and C in group Y; selecting A and B yields [X],
            // selecting only A yields []. The two loops then edit SelectedGroups in place, so
            // bound views keep the same collection and receive add and remove notifications.
            // ToList snapshots each difference before the collection is modified.
            var selectedGroups = Devices.GroupBy(GetDeviceGroupingValue)
                .Where(group => group.All(SelectedDevices.Contains))
                .Select(group => group.Key)
                .ToList();

            foreach (var group in SelectedGroups.Except(selectedGroups).ToList())
                SelectedGroups.Remove(group);
            foreach (var group in selectedGroups.Except(SelectedGroups).ToList())
                SelectedGroups.Add(group);
        }

        /// <summary>
        /// Updates <see cref="CommandBase.IsExecuteDisabled"/> properties of the commands when the collection of selected devices is changed.
        /// </summary>
        private void SelectedDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Runs for every change to SelectedDevices, including each Clear and Add in
            // SelectDevice and each step of SelectGroupItems.
            UpdateCanExecuteDeviceCommands();
            UpdateSelectedGroups();
            UpdateFirmwareUpdateText();
        }

        private void m_devicesCollectionView_CurrentChanged(object sender, EventArgs e)
        {
            // The view's current item decides which device the command flags are computed for.
            UpdateCanExecuteDeviceCommands();
        }

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Constructs a new instance of the <see cref="DevicesSectionViewModel"/> class
        /// </summary>
        /// <param name="service">The <see cref="EthernetService"/>to enumerate for connected devices</param>
        /// <param name="manager">The <see cref="ICommsManager"/> of which <see cref="ICommsManager.ActiveDevice"/> will be updated based on user activity</param>
        /// <param name="deviceNameCache">A <see cref="IDeviceNameCache"/> of <see cref="DeviceNameMetadata"/> names to use to lookup devices names</param>
        /// <param name="deviceImageCache">The <see cref="DeviceImageCache"/> to source image instances from</param>
        /// <param name="offloadOptions">The <see cref="OffloadOptions"/> to take into account when refreshing the device states.</param>
        /// <param name="codePackageCache">The <see cref="CodePackageCache"/> to use as the code source for firmware upgrades</param>
        /// <param name="deviceCategoryCache">The <see cref="DeviceCategoryCache"/> to use as the categorisation source for the devices</param>
        /// <param name="styledMessageBoxHelper">A <see cref="IStyledMessageBoxHelper"/> to use to show message boxes</param>
        public DevicesSectionViewModel(EthernetService service, ICommsManager manager, IDeviceNameCache deviceNameCache, DeviceImageCache deviceImageCache,
            OffloadOptions offloadOptions, CodePackageCache codePackageCache, DeviceCategoryCache deviceCategoryCache,
            IStyledMessageBoxHelper styledMessageBoxHelper)
        {
            // Each of these arguments is checked for null before any field is assigned;
            // styledMessageBoxHelper is checked at its assignment.
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (deviceNameCache == null)
            {
                throw new ArgumentNullException(nameof(deviceNameCache));
            }

            if (manager == null)
            {
                throw new ArgumentNullException(nameof(manager));
            }

            if (offloadOptions == null)
            {
                throw new ArgumentNullException(nameof(offloadOptions));
            }

            if (codePackageCache == null)
            {
                throw new ArgumentNullException(nameof(codePackageCache));
            }

            if (deviceCategoryCache == null)
            {
                throw new ArgumentNullException(nameof(deviceCategoryCache));
            }

            DordaVio.Diagnostics.Log.Add(Diagnostics.Severity.Info, s_source, "Adding devices");

            m_styledMessageBoxHelper = styledMessageBoxHelper ?? throw new ArgumentNullException(nameof(styledMessageBoxHelper));
            m_ethernetService = service;
            m_deviceNameCache = deviceNameCache;
            m_deviceImageCache = deviceImageCache;
            m_commsManager = manager;
            m_codePackageCache = codePackageCache;
            // Order matters here. The collection view needs Devices, grouping and sorting need the
            // view, and the commands must exist before UpdateCanExecuteDeviceCommands or any
            // selection change, because SelectedDevices_CollectionChanged reads them.
            SelectedDevices = new ObservableCollection<IDeviceViewModel>();
            SelectedDevices.CollectionChanged += SelectedDevices_CollectionChanged;
            Devices = new DeviceViewModelCollection(m_ethernetService.Devices, m_ethernetService.AuxiliaryDevices, m_commsManager, m_deviceNameCache,
                m_deviceImageCache, offloadOptions, codePackageCache, deviceCategoryCache);
            Devices.ActiveDeviceViewModelChanged += Devices_ActiveDeviceViewModelChanged;
            Devices.CollectionChanging += Devices_CollectionChanging;
            Devices.CollectionChanged += Devices_CollectionChanged;
            Devices.CollectionChangeCompleted += Devices_CollectionChangeCompleted;
            // Items already present when the collection is built are subscribed here, since
            // Devices_CollectionChanged only handles later additions and removals. Their groups
            // are not expanded at this point.
            foreach (var vm in Devices)
            {
                vm.IsFirmwareUpdateAvailableChanged += vm_IsFirmwareUpdateAvailableChanged;
                vm.CanUpdateFirmwareChanged += vm_CanUpdateFirmwareChanged;
                vm.DeviceStateChanged += vm_DeviceStateChanged;
                vm.OrderingPropertyChanged += vm_OrderingPropertyChanged;
            }

            Diagnostics.Log.Add(Diagnostics.Severity.Info, s_source, "Added {0} devices", Devices.Count());

            // GetDefaultView returns the view that WPF bindings share for this collection, so the
            // grouping and sorting set here are what a bound list shows. The cast fails if the
            // default view is not a ListCollectionView.
            m_devicesCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(Devices);
            UpdateGrouping();
            UpdateDeviceComparer();
            m_devicesCollectionView.CurrentChanged += m_devicesCollectionView_CurrentChanged;

            Diagnostics.Log.Add(Diagnostics.Severity.Info, s_source, "Grouped devices");

            // Created after UpdateGrouping. That call touches ExpandedGroups only for selected
            // devices, and none exist yet.
            ExpandedGroups = new ObservableCollection<object>();
            SelectedGroups = new ObservableCollection<object>();

            // A static discovery option chooses between adding devices by subnet discovery and by
            // typed IP address. In both cases the view starts visible only when no device is
            // known.
            if (DiscoveryOptions.UseSubnetDiscovery)
            {
                AddDeviceViewModel = new AddDeviceByDiscoveryViewModel(this, m_ethernetService, m_deviceNameCache);
            }
            else
            {
                AddDeviceViewModel = new AddDeviceByIpAddressViewModel(m_ethernetService);
            }
            AddDeviceViewModel.IsVisible = !Devices.Any();

            AddDeviceCommand = new ParameterlessCommand(AddDevice);
            RemoveDevicesCommand = new ParameterlessCommand(RemoveDevices);
            ActivateDeviceCommand = new ParameterCommand<DeviceViewModel>(ActivateDevice);
            ChangeDeviceVariantCommand = new ParameterCommand<DeviceViewModel>(ChangeDeviceVariant);
            OpenEditPropertiesOnDeviceDialogCommand = new ParameterCommand<IEthernetDevice>(OpenEditOnBoxDevicePropertiesDialog);
            OpenUpdateDeviceFirmwareDialogCommand = new ParameterCommand<IDeviceViewModel>(OpenUpdateDeviceFirmwareDialog);
            OpenTestConnectionDialogCommand = new ParameterCommand<IDeviceViewModel>(OpenTestConnectionDialog);
            OpenImportFirmwareDialogCommand = new ParameterlessCommand(OpenImportFirmwareDialog);
            SelectGroupItemsCommand = new ParameterCommand<object>(SelectGroupItems);
            CollapseExpandGroupCommand = new ParameterCommand<object>(CollapseExpandGroup);
            CloseNotificationCommand = new ParameterlessCommand(CloseNotification);

            // Commands get their initial enablement, then a device is selected, which re-runs the
            // selection handlers. The firmware check runs last so its text takes that selection
            // into account.
            UpdateCanExecuteDeviceCommands();
            SelectMostAppropriateDevice();

            Diagnostics.Log.Add(Diagnostics.Severity.Info, s_source, "Checking for firmware updates");
            CheckForFirmwareUpdates();
            Diagnostics.Log.Add(Diagnostics.Severity.Info, s_source, "Initialized");
        }

        /// <summary>
        /// Disposes the object
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The SelectedDevices handler is detached before clearing, so Clear does not run
                // command, group and text updates during teardown.
                SelectedDevices.CollectionChanged -= SelectedDevices_CollectionChanged;
                SelectedGroups.Clear();
                SelectedDevices.Clear();

                if (m_devicesCollectionView != null)
                {
                    m_devicesCollectionView.CurrentChanged -= m_devicesCollectionView_CurrentChanged;
                    m_devicesCollectionView = null;
                }

                // AddDeviceViewModel is disposed and cleared only when its type implements
                // IDisposable.
                if (AddDeviceViewModel is IDisposable d)
                {
                    d.Dispose();
                    AddDeviceViewModel = null;
                }

                if (Devices != null)
                {
                    Devices.ActiveDeviceViewModelChanged -= Devices_ActiveDeviceViewModelChanged;
                    Devices.CollectionChanging -= Devices_CollectionChanging;
                    Devices.CollectionChanged -= Devices_CollectionChanged;
                    Devices.CollectionChangeCompleted -= Devices_CollectionChangeCompleted;

                    // Per-device handlers are removed before the collection is disposed. This
                    // matches the subscriptions made in the constructor and in
                    // Devices_CollectionChanged.
                    foreach (var vm in Devices)
                    {
                        vm.IsFirmwareUpdateAvailableChanged -= vm_IsFirmwareUpdateAvailableChanged;
                        vm.CanUpdateFirmwareChanged -= vm_CanUpdateFirmwareChanged;
                        vm.DeviceStateChanged -= vm_DeviceStateChanged;
                        vm.OrderingPropertyChanged -= vm_OrderingPropertyChanged;
                    }

                    Devices.Dispose();
                    Devices = null;
                }
            }
        }

        /// <summary>
        /// True between the CollectionChanging and CollectionChangeCompleted events of Devices.
        /// </summary>
        private bool m_inCollectionChange;
        /// <summary>
        /// Set when RefreshView is called during a collection change and consumed in
        /// Devices_CollectionChangeCompleted.
        /// </summary>
        private bool m_refreshPending;

        private void RefreshView()
        {
            // A refresh requested while the collection is mid-change is remembered and performed
            // once when the change completes. With no view, as after dispose, nothing happens.
            if (!m_inCollectionChange)
            {
                m_devicesCollectionView?.Refresh();
            }
            else
            {
                m_refreshPending = true;
            }
        }
        #endregion

        #region Commands

        #region ShowAddDeviceCommand

        /// <summary>
        /// The command to bind the "Add Device" widget to
        /// </summary>
        public ParameterlessCommand AddDeviceCommand
        {
            get;
            private set;
        }

        private void AddDevice()
        {
            // This only reveals the add-device view; nothing is added to Devices here.
            AddDeviceViewModel.IsVisible = true;
        }
        #endregion

        #region RemoveDevices

        /// <summary>
        /// The command to bind the "Remove Device" widget to
        /// </summary>
        public ParameterlessCommand RemoveDevicesCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Removes <see cref="SelectedDevices"/> from the <see cref="EthernetService"/> when executed
        /// </summary>
        private void RemoveDevices()
        {
            // The removable view models are copied with ToList before the selection is cleared,
            // because the query reads SelectedDevices lazily and would be empty afterwards.
            // Devices whose CanRemove is false are not removed, but they are still deselected.
            var removableDeviceViewModels = SelectedDevices
                .Where(vm => vm.CanRemove)
                .ToList();

            SelectedDevices.Clear();

            var removableDevices = removableDeviceViewModels
                .OfType<DeviceViewModel>()
                .Select(vm => vm.Device);
            foreach (var removableDevice in removableDevices)
            {
                if (removableDevice != null)
                {
                    // Remove reports through deviceRemoved whether the service held the device.
                    // Only a device actually removed is disposed, and null devices are skipped.
                    m_ethernetService.Devices.Remove(removableDevice, out var deviceRemoved);

                    if (deviceRemoved)
                    {
                        removableDevice.Dispose();
                    }
                }
            }

            var removableAuxiliaryDevices = removableDeviceViewModels
                .OfType<AuxiliaryDeviceViewModel>()
                .Select(vm => vm.Device);
            foreach (var removableDevice in removableAuxiliaryDevices)
            {
                if (removableDevice != null)
                {
                    // Auxiliary devices live in a separate service collection and are removed from
                    // there under the same rule.
                    m_ethernetService.AuxiliaryDevices.Remove(removableDevice, out var deviceRemoved);

                    if (deviceRemoved)
                    {
                        removableDevice.Dispose();
                    }
                }
            }

            // The selection was emptied above, so a new one is chosen, and command flags and
            // selected groups are recomputed for the reduced list.
            SelectMostAppropriateDevice();

            UpdateCanExecuteDeviceCommands();
            UpdateSelectedGroups();
        }
        #endregion

        #region ActivateDeviceCommand

        /// <summary>
        /// The command to bind the "Activate" widget to
        /// </summary>
        public ParameterCommand<DeviceViewModel> ActivateDeviceCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Sets the specified device as the active device when executed
        /// </summary>
        /// <param name="deviceVM">The <see cref="DeviceViewModel{IDevice}"/> of the device to set as the active device</param>
        private void ActivateDevice(DeviceViewModel deviceVM)
        {
            if (deviceVM != null)
            {
                // The comms manager's active device is set from the view model. The group is
                // expanded only when the view model wraps a device.
                m_commsManager.ActiveDevice = deviceVM.Device;
                if (deviceVM.Device != null)
                {
                    ExpandGroup(GetDeviceGroupingValue(deviceVM));
                }
            }
        }
        #endregion

        #region ChangeDeviceVariantCommand

        /// <summary>
        /// The command to bind the "Change variant" widget to
        /// </summary>
        public ParameterCommand<DeviceViewModel> ChangeDeviceVariantCommand
        {
            get;
            private set;
        }

        private void ChangeDeviceVariant(DeviceViewModel deviceVM)
        {
            // The device is passed as an EthernetDevice, so any other device type reaches
            // ChangeVariantViewModel as null. ShowDialog blocks until the window closes.
            var changeVariantVM = new ChangeVariantViewModel(deviceVM.Device as EthernetDevice);
            var dialog = new Setup.ChangeVariantWindow(changeVariantVM)
            {
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }

        #endregion

        #region OpenUpdateDeviceFirmwareDialogCommand

        /// <summary>
        /// The command to bind the "Change firmware" widget to
        /// </summary>
        public ParameterCommand<IDeviceViewModel> OpenUpdateDeviceFirmwareDialogCommand
        {
            get;
            private set;
        }

        private void OpenUpdateDeviceFirmwareDialog(IDeviceViewModel deviceVM)
        {
            if (deviceVM != null)
            {
                // For Ethernet device view models the device is cast to IFirmwareUpdateableDevice,
                // which throws if the device does not implement it. The reinitialization event is
                // subscribed only while the modal dialog is open, and the view model is disposed
                // afterwards. Auxiliary devices use the same dialog without the reinitialization
                // handler; other view model types are ignored.
                if (deviceVM is DeviceViewModel deviceViewModel)
                {
                    var updateVM = new UpdateDeviceFirmwareViewModel((IFirmwareUpdateableDevice)deviceViewModel.Device, deviceViewModel.Device.Key.ToString(), m_codePackageCache,
                        m_deviceNameCache);
                    updateVM.DeviceReinitializationRequired += updateVM_DeviceReinitializationRequired;
                    var dialog = new UpdateDeviceFirmwareDialog
                    {
                        Owner = Application.Current.MainWindow,
                        DataContext = updateVM
                    };
                    dialog.ShowDialog();
                    updateVM.DeviceReinitializationRequired -= updateVM_DeviceReinitializationRequired;
                    updateVM.Dispose();
                }
                else if (deviceVM is AuxiliaryDeviceViewModel deviceViewModelAux)
                {
                    var updateVM = new UpdateDeviceFirmwareViewModel(deviceViewModelAux.Device, deviceViewModelAux.Device.Key.ToString(), m_codePackageCache,
                        m_deviceNameCache);
                    var dialog = new UpdateDeviceFirmwareDialog
                    {
                        Owner = Application.Current.MainWindow,
                        DataContext = updateVM
                    };
                    dialog.ShowDialog();
                    updateVM.Dispose();
                }
            }
        }

        private void updateVM_DeviceReinitializationRequired(object sender, EventArgs e)
        {
            // Remove old device and replace with new device.
            RemoveDevices();
            AddDevice();
        }

        #endregion

        #region OpenEditPropertiesOnDeviceDialogCommand

        /// <summary>
        /// The command to bind the "Edit Device" widget to
        /// </summary>
        public ParameterCommand<IEthernetDevice> OpenEditPropertiesOnDeviceDialogCommand
        {
            get;
            private set;
        }

        private void OpenEditOnBoxDevicePropertiesDialog(IEthernetDevice ethernetDevice)
        {
            if (ethernetDevice != null)
            {
                // The view model receives the current grouping and sort settings and the Ethernet
                // device view models, and is given the window through View. The using block
                // disposes it once the modal dialog closes.
                using (var editVM = new EditPropertiesOnDeviceViewModel(ethernetDevice, m_ethernetService, m_deviceNameCache, Devices.OfType<DeviceViewModel>(),
                    GroupBy, SortBy, SortDirection, m_styledMessageBoxHelper))
                {
                    var wnd = new EditPropertiesOnDeviceDialog
                    {
                        Owner = Application.Current.MainWindow,
                        DataContext = editVM
                    };
                    editVM.View = wnd;
                    wnd.ShowDialog();
                }
            }
        }
        #endregion

        #region OpenImportFirmwareDialogCommand

        /// <summary>
        /// The command to bind the firmware import dialog widget to
        /// </summary>
        public ParameterlessCommand OpenImportFirmwareDialogCommand
        {
            get;
            private set;
        }

        private void OpenImportFirmwareDialog()
        {
            // The import view model wraps the shared code package cache, whose LastImportTime
            // CheckForFirmwareUpdates compares with the dismissal time.
            var dialog = new ImportFirmwareDialog
            {
                Owner = Application.Current.MainWindow,
                DataContext = new ImportFirmwareViewModel(m_codePackageCache)
            };
            dialog.ShowDialog();
        }
        #endregion

        #region OpenTestConnectionDialogCommand

        /// <summary>
        /// The command to bind the test connection dialog widget to
        /// </summary>
        public ParameterCommand<IDeviceViewModel> OpenTestConnectionDialogCommand
        {
            get;
            private set;
        }

        private void OpenTestConnectionDialog(IDeviceViewModel deviceVM)
        {
            // Only the two known view model types are handled; any other IDeviceViewModel, or
            // null, opens nothing. The test view model is disposed after the modal dialog closes.
            var deviceViewModel = deviceVM as DeviceViewModel;
            var deviceViewModelAux = deviceVM as AuxiliaryDeviceViewModel;

            if (deviceViewModel != null || deviceViewModelAux != null)
            {
                using (var testConnectionVM = deviceViewModel != null ? new TestConnectionViewModel(deviceViewModel.Device) :
                    new TestConnectionViewModel(deviceViewModelAux.Device))
                {
                    var dialog = new TestConnectionDialog
                    {
                        Owner = Application.Current.MainWindow,
                        DataContext = testConnectionVM
                    };
                    dialog.ShowDialog();
                }
            }
        }
        #endregion

        #region SelectGroupItemsCommand

        /// <summary>
        /// The command to bind grouping widgets to
        /// </summary>
        public ParameterCommand<object> SelectGroupItemsCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Updates <see cref="SelectedDevices"/> when executed
        /// </summary>
        /// <param name="group">The group whose grouped devices to select</param>
        private void SelectGroupItems(object group)
        {
            // The clicked group is expanded first. The flag is true when at least one device of
            // the group is not selected; in that case only the missing devices are added. When
            // every device of the group is already selected, all of them are removed. Example: in
            // group X with A and B, where only A is selected, a click adds B; a second click
            // removes A and B.
            ExpandGroup(group);

            var devicesInGroup = Devices.Where(d => DeviceMatchesGroup(d, group));
            var devicesInSelectedGroup = SelectedDevices.Where(d => DeviceMatchesGroup(d, group));
            var allDevicesInGroupAreSelected = devicesInGroup.Except(devicesInSelectedGroup).Any();

            if (!allDevicesInGroupAreSelected)
            {
                foreach (var device in devicesInGroup)
                {
                    SelectedDevices.Remove(device);
                }
            }
            else
            {
                foreach (var device in devicesInGroup.Except(devicesInSelectedGroup))
                {
                    SelectedDevices.Add(device);
                }
            }
        }

        #endregion

        #region CollapseExpandGroupCommand

        /// <summary>
        /// The command to bind the collapse expand group widget to
        /// </summary>
        public ParameterCommand<object> CollapseExpandGroupCommand
        {
            get;
            private set;
        }

        private void CollapseExpandGroup(object group)
        {
            // Toggles a key. Because ExpandGroup never adds duplicates, a single Remove collapses
            // the group.
            if (ExpandedGroups.Contains(group))
            {
                ExpandedGroups.Remove(group);
            }
            else
            {
                ExpandedGroups.Add(group);
            }
        }
        #endregion

        #region CloseNotificationCommand

        /// <summary>
        /// Gets the command to close the notification widgets
        /// </summary>
        public ParameterlessCommand CloseNotificationCommand
        {
            get;
            private set;
        }

        private void CloseNotification()
        {
            // Nothing happens when no update notice is shown. The active device's own updates are
            // dismissed only when it is selected and is the only selected device with an update.
            // The dismissal time then moves to now and the notice is re-evaluated, which turns it
            // off unless the last import is later than now.
            if (AreFirmwareUpdatesAvailable)
            {
                if (ActiveDeviceViewModel != null &&
                    ActiveDeviceViewModel.IsFirmwareUpdateAvailable &&
                    SelectedDevices.Contains(ActiveDeviceViewModel) &&
                    (SelectedDevices.Count(d => d.IsFirmwareUpdateAvailable) == 1))
                {
                    ActiveDeviceViewModel.DismissFirmwareUpdates();
                }

                FirmwareUpdatePromptDismissalTime = DateTime.UtcNow;
                CheckForFirmwareUpdates();
            }
        }
        #endregion

        /// <summary>
        /// Flags are computed for the view's current item, not for SelectedDevices, and with no
        /// current item every command set here is disabled. Remove needs a non-empty selection and
        /// a removable current item; the other commands also allow at most one selected device.
        /// Example: two selected devices and a removable current item enable only Remove. The
        /// short-circuit on deviceCanExecute keeps a null currentDevice from being dereferenced.
        /// </summary>
        private void UpdateCanExecuteDeviceCommands()
        {
            var currentDevice = m_devicesCollectionView?.CurrentItem as IDeviceViewModel;
            bool deviceCanExecute = currentDevice != null;
            bool multipleDevicesSelected = SelectedDevices.Count > 1;
            RemoveDevicesCommand.IsExecuteDisabled = !deviceCanExecute || !SelectedDevices.Any() || !currentDevice.CanRemove;
            ActivateDeviceCommand.IsExecuteDisabled = !deviceCanExecute || multipleDevicesSelected || !currentDevice.CanActivate;
            ChangeDeviceVariantCommand.IsExecuteDisabled = !deviceCanExecute || multipleDevicesSelected || !currentDevice.CanChangeVariant;
            OpenEditPropertiesOnDeviceDialogCommand.IsExecuteDisabled = !deviceCanExecute || multipleDevicesSelected || !currentDevice.CanEditSettings;
            OpenUpdateDeviceFirmwareDialogCommand.IsExecuteDisabled = !deviceCanExecute || multipleDevicesSelected || !currentDevice.CanUpdateFirmware;
            OpenTestConnectionDialogCommand.IsExecuteDisabled = !deviceCanExecute || multipleDevicesSelected || !currentDevice.CanTestConnection;
        }
        #endregion
    }
}
