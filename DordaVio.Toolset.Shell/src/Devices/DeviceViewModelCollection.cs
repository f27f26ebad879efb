/*
 * Maintains a read-only, change-notifying list of view models for two source collections, main
 * devices and auxiliary devices, and keeps it in step with them. The constructor subscribes to
 * both sources and to the comms manager and builds the initial view models. Only after that does
 * it start forwarding changes of its internal list as CollectionChanging, CollectionChanged and
 * CollectionChangeCompleted. Source changes go through one handler that adds, removes or rebuilds
 * view models. Main-device view models flagged hidden are parked in a separate list that Show and
 * Hide move them in and out of. Comms manager events track which visible view model is the active
 * device, and Dispose detaches every subscription and disposes the view models it holds.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Metadata;
using System.Collections;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.Ethernet.CodeLoading;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Exposes only the visible view models. The generic and non-generic list interfaces are
    /// implemented explicitly as read-only views, so their mutating members throw
    /// NotSupportedException; contents change only through source events, Show and Hide.
    /// </summary>
    public sealed class DeviceViewModelCollection : 
        IList<IDeviceViewModel>, IList,

        INotifyCollectionChanged, IDisposable
    {
        private readonly OffloadOptions m_offloadOptions;

        /// <summary>
        /// Source of main devices. It must also implement INotifyCollectionChanged, because the
        /// constructor and Dispose cast it to that interface. Dispose sets it to null.
        /// </summary>
        private IList<IDevice> m_devices;
        /// <summary>
        /// Source of auxiliary devices, under the same cast requirement and null-on-dispose rule as
        /// m_devices.
        /// </summary>
        private IEnumerable<IAuxiliaryDevice> m_auxiliaryDevices;
        private ICommsManager m_commsManager;

        private readonly IDeviceNameCache m_deviceNameCache;
        private readonly DeviceImageCache m_deviceImageCache;
        private readonly IDeviceCategoryCache m_deviceCategoryCache;
        private readonly CodePackageCache m_codePackageCache;

        /// <summary>
        /// The visible view models. Enumeration, indexing and Count all read this list, and its
        /// CollectionChanged is re-raised as this collection's own events.
        /// </summary>
        private ObservableCollection<IDeviceViewModel> m_items =
            new ObservableCollection<IDeviceViewModel>();

        /// <summary>
        /// Main-device view models that were hidden when created or were moved here by Hide. This
        /// collection owns and disposes them but never exposes them. Only DeviceViewModel instances
        /// enter this list, which Dispose relies on when it casts each one.
        /// </summary>
        private List<IDeviceViewModel> m_hiddenItems =
            new List<IDeviceViewModel>();

        public DeviceViewModelCollection(IList<IDevice> devices,
            IEnumerable<IAuxiliaryDevice> auxiliaryDevices,
            ICommsManager commsManager,

            IDeviceNameCache deviceNameCache,
            DeviceImageCache deviceImageCache,
            OffloadOptions offloadOptions,
            CodePackageCache codePackageCache,
            IDeviceCategoryCache deviceCategoryCache)
        {
            // Every dependency is required. A null argument fails here before any subscription is
            // made, so a failed construction leaves no handlers attached.
            if (devices == null)
                throw new ArgumentNullException(nameof(devices));
            if (auxiliaryDevices == null)
                throw new ArgumentNullException(nameof(auxiliaryDevices));
            if (commsManager == null)
                throw new ArgumentNullException(nameof(commsManager));
            if (deviceNameCache == null)
                throw new ArgumentNullException(nameof(deviceNameCache));
            if (deviceImageCache == null)
                throw new ArgumentNullException(nameof(deviceImageCache));
            if (offloadOptions == null)
                throw new ArgumentNullException(nameof(offloadOptions));
            if (codePackageCache == null)
                throw new ArgumentNullException(nameof(codePackageCache));
            if (deviceCategoryCache == null)
                throw new ArgumentNullException(nameof(deviceCategoryCache));

            m_offloadOptions = offloadOptions;

            // The cast throws InvalidCastException if the supplied list does not raise change
            // notifications.
            m_devices = devices;
            ((INotifyCollectionChanged)m_devices).CollectionChanged += m_devices_CollectionChanged;

            m_auxiliaryDevices = auxiliaryDevices;
            ((INotifyCollectionChanged)m_auxiliaryDevices).CollectionChanged += m_auxiliaryDevices_CollectionChanged;

            m_commsManager = commsManager;
            m_commsManager.ActiveDeviceChanged += m_commsManager_ActiveDeviceChanged;
            m_commsManager.ActiveDeviceChanging += m_commsManager_ActiveDeviceChanging;

            m_deviceNameCache = deviceNameCache;
            m_deviceImageCache = deviceImageCache;
            m_deviceCategoryCache = deviceCategoryCache;
            m_codePackageCache = codePackageCache;

            // Runs before m_items is subscribed, so building the initial view models raises none
            // of this collection's change events. ActiveDeviceViewModel may still be set during
            // it, which raises ActiveDeviceViewModelChanged.
            CreateViewModels();

            m_items.CollectionChanged +=
                m_items_CollectionChanged;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases source and comms subscriptions first, then hidden view models, then visible
        /// ones. Each step is null-guarded or works on an emptied list, so a second call does
        /// nothing further.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_devices != null)
                {
                    ((INotifyCollectionChanged)m_devices).CollectionChanged -= m_devices_CollectionChanged;
                    m_devices = null;
                }

                if (m_auxiliaryDevices != null)
                {
                    ((INotifyCollectionChanged)m_auxiliaryDevices).CollectionChanged -=
                        m_auxiliaryDevices_CollectionChanged;
                    m_auxiliaryDevices = null;
                }
                
                if (m_commsManager != null)
                {
                    m_commsManager.ActiveDeviceChanged -= m_commsManager_ActiveDeviceChanged;
                    m_commsManager.ActiveDeviceChanging -= m_commsManager_ActiveDeviceChanging;
                    m_commsManager = null;
                }

                foreach (var hiddenDevice in m_hiddenItems)
                    ((DeviceViewModel)hiddenDevice).Dispose();

                m_hiddenItems.Clear();

                if (m_items != null)
                {
                    // Unsubscribing before Clear keeps the clear from being forwarded to listeners
                    // as a Reset.
                    m_items.CollectionChanged -= m_items_CollectionChanged;

                    foreach (var d in m_items.OfType<IDisposable>())
                        d.Dispose();

                    m_items.Clear();
                    m_items = null;
                }
            }
        }

        /// <summary>
        /// Runs before the comms manager switches device. It clears the active reference, raising
        /// ActiveDeviceViewModelChanged if one was set, and clears the flag on every visible
        /// main-device view model. Hidden view models are not touched.
        /// </summary>
        private void m_commsManager_ActiveDeviceChanging(object sender, EventArgs e)
        {
            ActiveDeviceViewModel = null;
            foreach (DeviceViewModel deviceViewModel in m_items.OfType<DeviceViewModel>())
                deviceViewModel.IsActiveDevice = false;
        }

        /// <summary>
        /// Searches only visible main-device view models, matching them with
        /// DeviceEqualityComparer. If no visible view model matches, for example because the device
        /// is hidden, ActiveDeviceViewModel stays at the null set by the preceding
        /// ActiveDeviceChanging.
        /// </summary>
        private void m_commsManager_ActiveDeviceChanged(object sender, EventArgs e)
        {
            var activeDeviceViewModel = m_items.OfType<DeviceViewModel>().FirstOrDefault(
                vm => DeviceEqualityComparer.Instance.Equals(vm.Device, m_commsManager.ActiveDevice));
            
            if (activeDeviceViewModel != null)
            {
                activeDeviceViewModel.IsActiveDevice = true;
                ActiveDeviceViewModel = activeDeviceViewModel;
            }
        }

        private IDeviceViewModel m_activeDeviceViewModel;
        /// <summary>
        /// Set only from inside this class. The setter compares references and raises
        /// ActiveDeviceViewModelChanged only on an actual change, so assigning null twice raises at
        /// most one event.
        /// </summary>
        public IDeviceViewModel ActiveDeviceViewModel
        {
            get { return m_activeDeviceViewModel; }
            private set
            {
                if (m_activeDeviceViewModel != value)
                {
                    m_activeDeviceViewModel = value;
                    OnActiveDeviceViewModelChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler ActiveDeviceViewModelChanged;
        private void OnActiveDeviceViewModelChanged(EventArgs args)
        {
            if (ActiveDeviceViewModelChanged != null)
                ActiveDeviceViewModelChanged(this, args);
        }

        /// <summary>
        /// Full rebuild used at construction and on a Reset of either source. It clears the active
        /// view model, disposes and empties both lists, then recreates main devices followed by
        /// auxiliary devices, so visible order starts with main devices. After construction, each
        /// Clear and Add on m_items here is forwarded to listeners.
        /// </summary>
        private void CreateViewModels()
        {
            ActiveDeviceViewModel = null;

            foreach (var d in m_hiddenItems.OfType<IDisposable>())
                d.Dispose();

            m_hiddenItems.Clear();

            foreach (var d in m_items.OfType<IDisposable>())
                d.Dispose();

            m_items.Clear();

            foreach (var d in m_devices)
                AddDeviceViewModel(d);

            foreach (var d in m_auxiliaryDevices)
                AddDeviceViewModel(d);
        }

        /// <summary>
        /// Moves a view model back to the visible list only if it is currently hidden. It is
        /// appended at the end rather than restored to its old position: visible [A, B], then
        /// Hide(A) gives [B], then Show(A) gives [B, A].
        /// </summary>
        internal void Show(DeviceViewModel deviceViewModel)
        {
            if (m_hiddenItems.Remove(deviceViewModel))
                m_items.Add(deviceViewModel);
        }

        /// <summary>
        /// Counterpart of Show; it does nothing if the view model is not visible.
        /// ActiveDeviceViewModel is left unchanged.
        /// </summary>
        internal void Hide(DeviceViewModel deviceViewModel)
        {
            if (m_items.Remove(deviceViewModel))
                m_hiddenItems.Add(deviceViewModel);
        }

        private void m_devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            anyDeviceCollectionChanged(sender, e);
        }

        private void m_auxiliaryDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            anyDeviceCollectionChanged(sender, e);
        }

        /// <summary>
        /// Shared handler for both sources, since each item is dispatched by its runtime type.
        /// Replace is a removal followed by an addition, so a visible replacement ends up at the
        /// end of the list. Reset rebuilds from both sources, not only the one that was reset. Move
        /// is rejected with NotSupportedException.
        /// </summary>
        private void anyDeviceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddViewModelsForDevices(e.NewItems);
                    break;

                case NotifyCollectionChangedAction.Move:
                    throw new NotSupportedException();

                case NotifyCollectionChangedAction.Remove:
                    RemoveViewModelsForDevices(e.OldItems);
                    break;

                case NotifyCollectionChangedAction.Replace:
                    RemoveViewModelsForDevices(e.OldItems);
                    AddViewModelsForDevices(e.NewItems);
                    break;

                case NotifyCollectionChangedAction.Reset:
                    CreateViewModels();
                    break;

                default:
                    throw new UnexpectedEnumValueException(
                        nameof(e.Action),
                        (int)e.Action, typeof(NotifyCollectionChangedAction));
            }
        }

        /// <summary>
        /// A null NewItems adds nothing. The foreach casts each item to IFirmwareUpdateableDevice,
        /// so an item of any other type throws InvalidCastException.
        /// </summary>
        private void AddViewModelsForDevices(IList devices)
        {
            if (devices != null)
            {
                foreach (IFirmwareUpdateableDevice device in devices)
                    AddDeviceViewModel(device);
            }
        }

        /// <summary>
        /// Dispatches to the typed overload. IDevice is tested first, so an object implementing
        /// both interfaces is treated as a main device. An item that is neither throws
        /// ArgumentException.
        /// </summary>
        private void AddDeviceViewModel(IFirmwareUpdateableDevice device)
        {
            IDevice d = device as IDevice;
            if (d != null)
            {
                AddDeviceViewModel(d);
                return;
            }

            IAuxiliaryDevice ad = device as IAuxiliaryDevice;
            if (ad != null)
            {
                AddDeviceViewModel(ad);
                return;
            }
            throw new ArgumentException("Unrecognised device type: " +
                device.GetType().Name, nameof(device));
        }

        /// <summary>
        /// Every main device gets a view model, but only a device not flagged IsHidden becomes
        /// visible. A visible one is marked active immediately when its device is the comms
        /// manager's current ActiveDevice.
        /// </summary>
        private void AddDeviceViewModel(IDevice device)
        {
            var deviceViewModel = new DeviceViewModel(this, device, m_deviceImageCache,
                m_offloadOptions, m_codePackageCache, m_deviceCategoryCache);

            if (!device.IsHidden)
            {
                m_items.Add(deviceViewModel);

                if (m_commsManager.ActiveDevice == device)
                {
                    deviceViewModel.IsActiveDevice = true;
                    ActiveDeviceViewModel = deviceViewModel;
                }
            }
            else
                m_hiddenItems.Add(deviceViewModel);
        }

        /// <summary>
        /// Auxiliary devices always go to the visible list and never to the hidden one.
        /// </summary>
        private void AddDeviceViewModel(IAuxiliaryDevice device)
        {
            m_items.Add(new AuxiliaryDeviceViewModel(device, this, m_deviceNameCache,
                m_codePackageCache, m_deviceImageCache, m_deviceCategoryCache));
        }

        /// <summary>
        /// A null OldItems removes nothing. The same cast rule as in AddViewModelsForDevices
        /// applies to each item.
        /// </summary>
        private void RemoveViewModelsForDevices(IList devices)
        {
            if (devices != null)
            {
                foreach (IFirmwareUpdateableDevice device in devices)
                    RemoveDeviceViewModel(device);
            }
        }

        private void RemoveDeviceViewModel(IFirmwareUpdateableDevice device)
        {
            IDevice d = device as IDevice;
            if (d != null)
            {
                RemoveDeviceViewModel(d);
                return;
            }

            IAuxiliaryDevice ad = device as IAuxiliaryDevice;
            if (ad != null)
            {
                RemoveDeviceViewModel(ad);
                return;
            }
            throw new ArgumentException("Unrecognised device type: " +
                device.GetType().Name, nameof(device));
        }

        /// <summary>
        /// Looks in the visible list first and falls back to the hidden one, matching with
        /// DeviceEqualityComparer. Only the first match is removed and disposed, and a device with
        /// no view model is ignored.
        /// </summary>
        private void RemoveDeviceViewModel(IDevice device)
        {
            var dvm = m_items.OfType<DeviceViewModel>().FirstOrDefault(
                (vm) => DeviceEqualityComparer.Instance.Equals(vm.Device, device));

            if (dvm != null)
            {
                // Cleared before the removal, so by the time the removal is forwarded to listeners
                // ActiveDeviceViewModel no longer points at this view model.
                if (dvm == ActiveDeviceViewModel)
                    ActiveDeviceViewModel = null;

                m_items.Remove(dvm);
                dvm.Dispose();
            }
            else
            {
                dvm = m_hiddenItems.OfType<DeviceViewModel>().FirstOrDefault(
                    (vm) => DeviceEqualityComparer.Instance.Equals(vm.Device, device));

                if (dvm != null)
                {
                    m_hiddenItems.Remove(dvm);
                    dvm.Dispose();
                }
            }
        }

        /// <summary>
        /// Matches the device by reference and searches only the visible list. If two view models
        /// wrap the same device, SingleOrDefault throws InvalidOperationException; if none does,
        /// the call does nothing.
        /// </summary>
        private void RemoveDeviceViewModel(IAuxiliaryDevice device)
        {
            var dvm = (m_items.OfType<AuxiliaryDeviceViewModel>()
                 .SingleOrDefault((d) => d.Device == device));

            if (dvm != null)
            {
                m_items.Remove(dvm);
                dvm.Dispose();
            }
        }

        /// <summary>
        /// Raised just before each forwarded change of the visible list. CollectionChangeCompleted
        /// follows right after CollectionChanged, so listeners can bracket a single change.
        /// </summary>
        public event EventHandler CollectionChanging;
        private void OnCollectionChanging(EventArgs args)
        {
            if (CollectionChanging != null)
                CollectionChanging(this, args);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            if (CollectionChanged != null)
                CollectionChanged(this, args);
        }

        public event EventHandler CollectionChangeCompleted;
        private void OnCollectionChangeCompleted(EventArgs args)
        {
            if (CollectionChangeCompleted != null)
                CollectionChangeCompleted(this, args);
        }

        #region IEnumerable<IDeviceViewModel>

        /// <summary>
        /// Enumerates visible view models only. If the list changes during enumeration, for example
        /// through a source event, the ObservableCollection enumerator throws
        /// InvalidOperationException on the next step.
        /// </summary>
        public IEnumerator<IDeviceViewModel> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        #endregion

        #region IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region m_items event handlers

        /// <summary>
        /// Re-raises each change of m_items with the original arguments, so the indices in e match
        /// this collection's own positions.
        /// </summary>
        private void m_items_CollectionChanged(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            OnCollectionChanging(EventArgs.Empty);

            OnCollectionChanged(e);

            OnCollectionChangeCompleted(EventArgs.Empty);
        }

        #endregion

        #region IList<IDeviceViewModel>

        /// <summary>
        /// Indices here and Count below reflect the visible list only.
        /// </summary>
        int IList<IDeviceViewModel>.IndexOf(IDeviceViewModel item)
        {
            return m_items.IndexOf(item);
        }

        void IList<IDeviceViewModel>.Insert(int index, IDeviceViewModel item)
        {
            throw new NotSupportedException();
        }

        void IList<IDeviceViewModel>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reading outside 0 to Count-1 throws ArgumentOutOfRangeException from the inner
        /// collection. Writing always throws NotSupportedException.
        /// </summary>
        IDeviceViewModel IList<IDeviceViewModel>.this[int index]
        {
            get { return m_items[index]; }
            set { throw new NotSupportedException(); }
        }

        #endregion

        #region ICollection<IDeviceViewModel>

        void ICollection<IDeviceViewModel>.Add(IDeviceViewModel item)
        {
            throw new NotSupportedException();
        }

        void ICollection<IDeviceViewModel>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<IDeviceViewModel>.Contains(IDeviceViewModel item)
        {
            return m_items.Contains(item);
        }

        void ICollection<IDeviceViewModel>.CopyTo(IDeviceViewModel[] array, int arrayIndex)
        {
            m_items.CopyTo(array, arrayIndex);
        }

        int ICollection<IDeviceViewModel>.Count
        {
            get { return m_items.Count; }
        }

        /// <summary>
        /// Reports true to match the mutators in this region, each of which throws
        /// NotSupportedException.
        /// </summary>
        bool ICollection<IDeviceViewModel>.IsReadOnly
        {
            get { return true; }
        }

        bool ICollection<IDeviceViewModel>.Remove(IDeviceViewModel item)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable<IDeviceViewModel>

        IEnumerator<IDeviceViewModel> IEnumerable<IDeviceViewModel>.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion

        #region IList

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        void IList.Clear()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only IDeviceViewModel instances are matched. Any other value gives false here and -1 from
        /// IndexOf.
        /// </summary>
        bool IList.Contains(object value)
        {
            IDeviceViewModel dvm = value as IDeviceViewModel;
            return dvm != null && m_items.Contains(dvm);
        }

        int IList.IndexOf(object value)
        {
            IDeviceViewModel dvm = value as IDeviceViewModel;
            if (dvm == null)
                return -1;
            return m_items.IndexOf(dvm);
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both IsFixedSize and IsReadOnly report true because every IList mutator here throws. The
        /// contents still change through source events, Show and Hide.
        /// </summary>
        bool IList.IsFixedSize
        {
            get { return true; }
        }

        bool IList.IsReadOnly
        {
            get { return true; }
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        void IList.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        object IList.this[int index]
        {
            get { return m_items[index]; }
            set { throw new NotSupportedException(); }
        }

        #endregion

        #region ICollection

        /// <summary>
        /// Copies the visible items starting at index. The target array's element type must accept
        /// the view models, as ICollection.CopyTo requires.
        /// </summary>
        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)m_items).CopyTo(array, index);
        }

        int ICollection.Count
        {
            get { return m_items.Count; }
        }

        /// <summary>
        /// Delegates to the inner collection's synchronisation properties. The handlers in this
        /// class take no lock themselves.
        /// </summary>
        bool ICollection.IsSynchronized
        {
            get { return ((ICollection)m_items).IsSynchronized; }
        }

        object ICollection.SyncRoot
        {
            get { return ((ICollection)m_items).SyncRoot; }
        }

        #endregion
    }
}
