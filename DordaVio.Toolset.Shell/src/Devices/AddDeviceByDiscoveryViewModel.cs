/*
 * Keeps a list of devices reported by network discovery that are neither auxiliary devices nor
 * visible active devices, and adds the entries the user selects to the Ethernet service. While
 * IsVisible is true, it listens to the service's device list and to the discovery list, and every
 * change to either rebuilds the unused list; hiding the dialog removes both listeners. Selection
 * changes on the listed entries turn the add command on or off. From construction until disposal
 * it also watches the shared adapter collection and each adapter's IsPiAdapterChanged event, so
 * that it can raise HasPiAdapter notifications.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Qualefen.Chp.Communication;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.NetworkConfiguration;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Provides a view model for choosing devices found on the network that aren't active,
    /// so that they can be added to the managed devices.
    /// </summary>
    public class AddDeviceByDiscoveryViewModel : DisposableNotifyPropertyChangedBase, IAddDeviceViewModel
    {
        /// <summary>
        /// Static singleton, so every instance sees the same adapters. Each instance still adds its
        /// own handlers, and Dispose must remove them, or the singleton keeps the instance
        /// reachable.
        /// </summary>
        private static readonly AdapterBindingCollection s_adapterBindingCollection = AdapterBindingCollection.Instance;
        /// <summary>
        /// The event args are cached and reused for every notification. Their string must match the
        /// property name, or bindings will not refresh.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_showDialogChangedEventArgs = new PropertyChangedEventArgs("IsVisible");
        private static readonly PropertyChangedEventArgs s_hasPiAdapterChangedEventArgs = new PropertyChangedEventArgs("HasPiAdapter");

        /// <summary>
        /// Holds the adapters that currently carry this instance's IsPiAdapterChanged handler. The
        /// Reset case needs this list because a Reset event carries no OldItems.
        /// </summary>
        private readonly System.Collections.Generic.List<AdapterBase> m_hookedUpAdapters = new System.Collections.Generic.List<AdapterBase>();
        private readonly IDeviceNameCache m_deviceNameCache;
        private readonly DevicesSectionViewModel m_devicesSection;

        private bool m_showDialog;
        private EthernetService m_service;
        /// <summary>
        /// Holds the discovery list only while the dialog is visible, so the handler can be removed
        /// from that same object on hide. It is null while hidden.
        /// </summary>
        private System.Collections.Specialized.INotifyCollectionChanged m_devicesOnNetwork;
        /// <summary>
        /// UnusedDevices is a plain List that raises no change events, so UpdateUnusedDevices must
        /// call Refresh on this view after each rebuild.
        /// </summary>
        private readonly ICollectionView m_unusedDevicesView;

        /// <summary>
        /// Initializes a new instance of the <see cref="AddDeviceByDiscoveryViewModel"/> class.
        /// </summary>
        /// <param name="devicesSection">The devices section.</param>
        /// <param name="ethernetService">The ethernet service.</param>
        /// <param name="deviceNameCache">The device name cache.</param>
        /// <exception cref="System.ArgumentNullException">
        /// devicesSection
        /// or
        /// ethernetService
        /// or
        /// deviceNameCache
        /// </exception>
        public AddDeviceByDiscoveryViewModel(DevicesSectionViewModel devicesSection, EthernetService ethernetService, IDeviceNameCache deviceNameCache)
        {
            if (devicesSection == null)
            {
                throw new ArgumentNullException("devicesSection");
            }

            if (ethernetService == null)
            {
                throw new ArgumentNullException("ethernetService");
            }

            if (deviceNameCache == null)
            {
                throw new ArgumentNullException("deviceNameCache");
            }

            this.m_deviceNameCache = deviceNameCache;
            this.m_devicesSection = devicesSection;
            this.m_service = ethernetService;
            this.UnusedDevices = new System.Collections.Generic.List<UnusedDeviceViewModel>();
            // GetDefaultView returns the view that WPF bindings to this list also use, so
            // refreshing it updates the bound controls.
            this.m_unusedDevicesView = CollectionViewSource.GetDefaultView(this.UnusedDevices);

            // This subscription lasts until Dispose. Added, removed or reset adapters update the
            // per-adapter hooks and raise HasPiAdapter.
            s_adapterBindingCollection.CollectionChanged += this.AdapterBindingCollection_CollectionChanged;
            this.HookupNetworkAdapters(s_adapterBindingCollection);

            // Enablement is recomputed by UpdateAddCanExecute when the dialog opens and whenever
            // an entry's selection changes.
            this.AddCommand = new ParameterlessCommand(this.OnAdd);
        }

        /// <summary>
        /// Gets a value indicating whether there is a dedicated device network adapter.
        /// </summary>
        public bool HasPiAdapter
        {
            get
            {
                // Computed on each read. It is false when the adapter collection is empty, and
                // notifications come from the collection and per-adapter handlers.
                return s_adapterBindingCollection.Any(adapter => adapter.IsPiAdapter);
            }
        }

        /// <summary>
        /// Gets a collection of unused devices view models.
        /// </summary>
        public System.Collections.Generic.IList<UnusedDeviceViewModel> UnusedDevices { get; private set; }

        /// <summary>
        /// Gets the add command.
        /// </summary>
        public ParameterlessCommand AddCommand { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the add device by discovery dialogue is visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsVisible
        {
            get
            {
                return this.m_showDialog;
            }

            set
            {
                // Setting the current value again does nothing, so handlers are never subscribed
                // twice and no notification is raised.
                if (this.m_showDialog != value)
                {
                    this.m_showDialog = value;
                    if (this.m_showDialog)
                    {
                        // Monitor Device changes
                        m_service.Devices.CollectionChanged += this.Devices_CollectionChanged;

                        // If Discovery is null when the dialog opens, no discovery handler is
                        // attached, and later discovery changes go unseen until the dialog is
                        // reopened.
                        if (this.m_devicesOnNetwork == null)
                        {
                            this.m_devicesOnNetwork = m_service.Discovery?.DevicesOnNetwork;
                            if (this.m_devicesOnNetwork != null)
                            {
                                this.m_devicesOnNetwork.CollectionChanged += this.DevicesOnNetwork_CollectionChanged;
                            }
                        }

                        this.UpdateAddCanExecute();
                        // The list is rebuilt on open because it is not kept current while the
                        // dialog is hidden.
                        this.UpdateUnusedDevices();
                    }
                    else
                    {
                        // Stop monitoring device changes
                        m_service.Devices.CollectionChanged -= this.Devices_CollectionChanged;

                        if (this.m_devicesOnNetwork != null)
                        {
                            // Stop monitoring network device changes and let the collection be garbage collected
                            this.m_devicesOnNetwork.CollectionChanged -= this.DevicesOnNetwork_CollectionChanged;
                            this.m_devicesOnNetwork = null;
                        }
                    }

                    // Raised only when the value actually changed.
                    this.OnPropertyChanged(s_showDialogChangedEventArgs);
                }
            }
        }

        private void DevicesOnNetwork_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.UpdateUnusedDevices();
        }

        private void Devices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.UpdateUnusedDevices();
        }

        /// <summary>
        /// Rebuilds the list from scratch. Each discovered device is turned into a key, and keys
        /// matching an auxiliary device are skipped. A key is kept when no active device has it or
        /// the matching one is hidden. Example: if discovery reports A, B and C, A is active and
        /// visible, B is active but hidden, and C is auxiliary, the list holds only B. Earlier
        /// selections are lost because new entries are created.
        /// </summary>
        private void UpdateUnusedDevices()
        {
            // This must run before Clear; afterwards the old entries can no longer be reached, and
            // their handlers would keep pointing at this instance.
            this.UnhookUnusedDevicesViewModelSelection();

            this.UnusedDevices.Clear();
            if (m_service.Discovery != null)
            {
                var activeDevices = this.m_service.Devices;
                var auxiliaryDevices = this.m_service.AuxiliaryDevices;

                foreach (var deviceKey in m_service.Discovery.DevicesOnNetwork.Select<IDeviceInfo, IBaseDeviceKey>(deviceInfo => deviceInfo.ToDeviceKey()))
                {
                    // Takes the first active device with an equal key, or null when none matches.
                    var activeDevice = activeDevices.FirstOrDefault<EthernetDevice>(d => deviceKey.Equals(d.Key));
                    var auxiliaryDevice = auxiliaryDevices.Any(d => deviceKey.Equals(d.Key));

                    if (!auxiliaryDevice)
                    {
                        if (activeDevice == null || activeDevice.IsHidden)
                        {
                            // Each new entry gets a selection handler, and
                            // UnhookUnusedDevicesViewModelSelection removes it on the next rebuild
                            // or on Dispose.
                            var unusedDeviceViewModel = new UnusedDeviceViewModel(deviceKey, this.m_deviceNameCache);
                            unusedDeviceViewModel.IsSelectedChanged += this.unusedDeviceViewModel_IsSelectedChanged;
                            this.UnusedDevices.Add(unusedDeviceViewModel);
                        }
                    }
                }
            }

            this.m_unusedDevicesView.Refresh();
        }

        private void unusedDeviceViewModel_IsSelectedChanged(object sender, EventArgs e)
        {
            this.UpdateAddCanExecute();
        }

        private void OnAdd()
        {
            // ToList takes a snapshot of the selection. Adding to m_service.Devices raises
            // Devices_CollectionChanged, which clears and refills UnusedDevices, so enumerating
            // the list lazily would fail on a modified collection.
            foreach (UnusedDeviceViewModel deviceViewModel in this.UnusedDevices.Where(d => d.IsSelected).ToList())
            {
                IBaseDeviceKey unusedDeviceKey = deviceViewModel.Key;
                // A key of any other type is added to neither list, but the lookup below still
                // runs.
                if (unusedDeviceKey is DeviceKey deviceKey)
                {
                    m_service.Devices.Add(deviceKey);
                }
                else if (unusedDeviceKey is AuxiliaryDeviceKey auxiliaryDeviceKey)
                {
                    m_service.AuxiliaryDevices.Add(auxiliaryDeviceKey);
                }

                // When several devices are added, SelectDevice is called for each found entry in
                // turn.
                var deviceVm = this.m_devicesSection.Devices.FirstOrDefault(d => unusedDeviceKey.Equals(d.DeviceKey));
                if (deviceVm != null)
                {
                    this.m_devicesSection.SelectDevice(deviceVm);
                }
            }

            // Hiding the dialog also removes the device and discovery handlers.
            this.IsVisible = false;
        }

        private void UpdateAddCanExecute()
        {
            // The command is disabled when no entry is selected, which includes an empty list.
            this.AddCommand.IsExecuteDisabled = !this.UnusedDevices.Any(d => d.IsSelected);
        }

        /// <summary>
        /// Keeps m_hookedUpAdapters in step with the shared collection and raises HasPiAdapter
        /// after every handled action, including Move, which needs no rehooking.
        /// </summary>
        private void AdapterBindingCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    {
                        this.HookupNetworkAdapters(e.NewItems.Cast<AdapterBase>());
                        break;
                    }

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    {
                        this.UnhookNetworkAdapter(e.OldItems.Cast<AdapterBase>());
                        break;
                    }

                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    {
                        // A copy is passed because UnhookNetworkAdapter removes items from
                        // m_hookedUpAdapters; enumerating that list directly while removing would
                        // throw.
                        this.UnhookNetworkAdapter(new System.Collections.Generic.List<AdapterBase>(this.m_hookedUpAdapters));
                        this.HookupNetworkAdapters(s_adapterBindingCollection);
                        break;
                    }

                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    {
                        if (e.OldItems != null)
                        {
                            this.UnhookNetworkAdapter(e.OldItems.Cast<AdapterBase>());
                        }

                        if (e.NewItems != null)
                        {
                            this.HookupNetworkAdapters(e.NewItems.Cast<AdapterBase>());
                        }

                        break;
                    }

                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                    {
                        break;
                    }

                default:
                    {
                        // Any action value outside the five known ones throws.
                        throw new DordaVio.UnexpectedEnumValueException("Action", (int)e.Action, typeof(System.Collections.Specialized.NotifyCollectionChangedAction));
                    }
            }

            this.OnPropertyChanged(s_hasPiAdapterChangedEventArgs);
        }

        private void Adapter_IsPiAdapterChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(s_hasPiAdapterChangedEventArgs);
        }

        private void HookupNetworkAdapters(System.Collections.Generic.IEnumerable<AdapterBase> adapters)
        {
            foreach (AdapterBase adapter in adapters)
            {
                // There is no duplicate check. An adapter hooked twice gets two handlers and two
                // list entries, and each unhook removes one of each.
                adapter.IsPiAdapterChanged += this.Adapter_IsPiAdapterChanged;
                this.m_hookedUpAdapters.Add(adapter);
            }
        }

        private void UnhookNetworkAdapter(System.Collections.Generic.IEnumerable<AdapterBase> adapters)
        {
            foreach (AdapterBase adapter in adapters)
            {
                adapter.IsPiAdapterChanged -= this.Adapter_IsPiAdapterChanged;
                this.m_hookedUpAdapters.Remove(adapter);
            }
        }

        private void UnhookUnusedDevicesViewModelSelection()
        {
            foreach (UnusedDeviceViewModel unusedDeviceViewModel in this.UnusedDevices)
            {
                unusedDeviceViewModel.IsSelectedChanged -= this.unusedDeviceViewModel_IsSelectedChanged;
            }
        }

        /// <summary>
        /// The guard on m_service makes a second Dispose skip hiding the dialog.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.m_service != null)
                {
                    // Goes through the setter so the device and discovery handlers are removed. It
                    // must run before m_service is nulled, because the setter uses m_service.
                    this.IsVisible = false;
                    this.m_service = null;
                }
                this.UnhookUnusedDevicesViewModelSelection();
                s_adapterBindingCollection.CollectionChanged -= this.AdapterBindingCollection_CollectionChanged;
                // Unhooks by enumerating the shared collection rather than m_hookedUpAdapters.
                this.UnhookNetworkAdapter(s_adapterBindingCollection);
            }
        }
    }
}
