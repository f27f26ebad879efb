/*
 * Lets the user pick a device that discovery sees on the network but that is not yet in the
 * service's device list, and then adds it. The window listens for changes to both the linked
 * device list and the discovered devices. Each change rebuilds the candidate list and refreshes
 * the default collection view bound to it. The Add command is enabled only while that view has a
 * current item. Adding creates an EthernetDevice for the selected key, puts it in the service's
 * device list and closes the window; OnClosed detaches the handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Interaction logic for AddDeviceWindow.xaml
    /// </summary>
    public partial class AddDeviceWindow : Window
    {
        /// <summary>
        /// Backing list for the UnusedDevices view. It is cleared and refilled in place so the same
        /// view instance stays bound.
        /// </summary>
        private readonly List<UnusedDeviceViewModel> m_unusedDevices = new List<UnusedDeviceViewModel>();
        private readonly IDeviceNameCache m_deviceNameCache;
        private readonly EthernetService m_service;

        public AddDeviceWindow(EthernetService ethernetService, IDeviceNameCache deviceNameCache)
        {
            if (ethernetService == null)
                throw new ArgumentNullException("ethernetService");
            if (deviceNameCache == null)
                throw new ArgumentNullException("deviceNameCache");

            InitializeComponent();

            m_deviceNameCache = deviceNameCache;
            m_service = ethernetService;
            m_service.Devices.CollectionChanged += Devices_CollectionChanged;
            if (m_service.Discovery != null)
                ((INotifyCollectionChanged)m_service.Discovery.DevicesOnNetwork).CollectionChanged += DevicesOnNetwork_CollectionChanged;

            // UnusedDevices must exist before UpdateAddCanExecute runs, because that method reads
            // its CurrentPosition. AddCommand must also be created first, because
            // UpdateAddCanExecute writes to it.
            UnusedDevices = CollectionViewSource.GetDefaultView(m_unusedDevices);
            UnusedDevices.CurrentChanged += UnusedDevices_CurrentChanged;

            AddCommand = new ParameterlessCommand(OnAdd);
            UpdateAddCanExecute();

            UpdateUnusedDevices();

            // Bindings in the XAML resolve UnusedDevices and AddCommand against the window itself.
            DataContext = this;
        }

        public ICollectionView UnusedDevices { get; private set; }
        public ParameterlessCommand AddCommand { get; private set; }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // The service holds delegates that point at this window. Detaching them here stops a
            // closed window from being kept alive and rebuilt on every later device change.
            m_service.Devices.CollectionChanged -= Devices_CollectionChanged;
            if (m_service.Discovery != null)
                ((INotifyCollectionChanged)m_service.Discovery.DevicesOnNetwork).CollectionChanged -= DevicesOnNetwork_CollectionChanged;
        }

        private void DevicesOnNetwork_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateUnusedDevices();
        }

        private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateUnusedDevices();
        }

        private void UpdateUnusedDevices()
        {
            m_unusedDevices.Clear();

            // The discovery can be null when the offline version is being used.
            if (m_service.Discovery != null)
            {
                IEnumerable<DeviceKey> linkedDevices = m_service.Devices.Select<EthernetDevice, DeviceKey>(x => x.Key);
                // OfType drops any element that is null or is not a DeviceKey.
                IEnumerable<DeviceKey> noCommsDevices = m_service.Discovery.DevicesOnNetwork.Select(x => x.ToDeviceKey()).OfType<DeviceKey>();

                m_unusedDevices.Clear();

                // Keys are compared with DeviceKeyEqualityComparer rather than default equality,
                // so a discovered device counts as already linked whenever that comparer matches
                // it.
                foreach (DeviceKey key in noCommsDevices.Where(x => !linkedDevices.Contains(x, DeviceKeyEqualityComparer.Instance)))
                {
                    UnusedDeviceViewModel unusedVM = new UnusedDeviceViewModel(key, m_deviceNameCache);
                    m_unusedDevices.Add(unusedVM);
                }

            }

            UnusedDevices.Refresh();
        }

        private void UnusedDevices_CurrentChanged(object sender, EventArgs e)
        {
            UpdateAddCanExecute();
        }

        private void OnAdd()
        {
            // When no item is current this does nothing and the window stays open.
            UnusedDeviceViewModel unusedVM = UnusedDevices.CurrentItem as UnusedDeviceViewModel;
            if (unusedVM != null)
            {
                m_service.Devices.Add(new EthernetDevice(m_service, (DeviceKey)unusedVM.Key));
                Close();
            }
        }

        private void UpdateAddCanExecute()
        {
            // A negative CurrentPosition means the view has no current item, so there is nothing
            // to add.
            AddCommand.IsExecuteDisabled = (UnusedDevices.CurrentPosition < 0);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ListViewItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnAdd();
        }
    }
}
