/*
 * Lets the user add a device by typing its IP address. Setting IsConnecting to true subscribes to
 * both of the service's device collections and asks the service to add the address. Any new device
 * whose NetworkAddress matches that address hides the view, and hiding sets IsConnecting back to
 * false, which cancels the add and unsubscribes. Cancel and Dispose end the attempt the same way,
 * and UpdateAddCanExecute keeps AddCommand disabled while connecting or while the address is
 * unusable.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Devices
{
    public class AddDeviceByIpAddressViewModel : DisposableNotifyPropertyChangedBase, IAddDeviceViewModel
    {
        /// <summary>
        /// Supplies AddDevice, CancelAddDevice and the two collections watched for the added
        /// device.
        /// </summary>
        private readonly EthernetService m_service;
        private bool                     m_isVisible;
        private bool                     m_isConnecting;
        private IPAddress                m_addressToAdd;
        /// <summary>
        /// Copy of AddressToAdd taken when connecting starts, so later edits to the address do not
        /// change which address is matched or cancelled.
        /// </summary>
        private IPAddress                m_connectingAddress;

        public AddDeviceByIpAddressViewModel(EthernetService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            m_service = service;
            AddCommand = new ParameterlessCommand(OnAdd);
            // Cancel starts disabled because nothing is connecting yet; the IsConnecting setter
            // toggles it from then on.
            CancelCommand = new ParameterlessCommand(OnCancel) {IsExecuteDisabled = true};
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Going through IsVisible also sets IsConnecting to false, so a pending add is
                // cancelled and the handlers are detached.
                IsVisible = false;
            }
        }

        public IPAddress AddressToAdd
        {
            get { return m_addressToAdd; }
            set
            {
                // Notifies only on a real change: two different non-null values pass the first
                // test, and a change between null and non-null passes the second. Null to null
                // raises nothing.
                if ((value != null && !value.Equals(m_addressToAdd))
                    || ((value == null) != (m_addressToAdd == null)))
                {
                    m_addressToAdd = value;
                    OnPropertyChanged(s_addressToAddChangedEventArgs);
                    UpdateAddCanExecute();
                }
            }
        }

        public bool IsConnecting
        {
            get { return m_isConnecting; }
            private set
            {
                if (value != m_isConnecting)
                {
                    m_isConnecting = value;
                    OnPropertyChanged(s_isConnectingChangedEventArgs);

                    if (m_isConnecting)
                    {
                        // Handlers are attached before AddDevice is called, so a device that
                        // appears during that call is still seen.
                        m_service.Devices.CollectionChanged += m_service_Devices_CollectionChanged;
                        m_service.AuxiliaryDevices.CollectionChanged += m_service_AuxiliaryDevices_CollectionChanged;

                        m_connectingAddress = m_addressToAdd;
                        m_service.AddDevice(m_connectingAddress);
                    }
                    else
                    {
                        // Uses the copied address. This also runs after a successful match,
                        // because hiding the view sets IsConnecting to false.
                        m_service.CancelAddDevice(m_connectingAddress);
                        m_service.Devices.CollectionChanged -= m_service_Devices_CollectionChanged;
                        m_service.AuxiliaryDevices.CollectionChanged -= m_service_AuxiliaryDevices_CollectionChanged;
                    }

                    UpdateAddCanExecute();
                    CancelCommand.IsExecuteDisabled = !value;
                }
            }
        }

        public ParameterlessCommand AddCommand
        {
            get;
            private set;
        }

        public ParameterlessCommand CancelCommand
        {
            get;
            private set;
        }

        public bool IsVisible
        {
            get { return m_isVisible; }
            set
            {
                if (m_isVisible != value)
                {
                    m_isVisible = value;
                    OnPropertyChanged(s_isVisibleChangedEventArgs);
                    UpdateAddCanExecute();
                }
                // Runs even when the value did not change, so setting IsVisible to false again
                // still stops any connection.
                if (!m_isVisible)
                {
                    IsConnecting = false;
                }
            }
        }

        private void m_service_Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CheckIfDeviceHasBeenAdded(e.NewItems);
        }

        private void m_service_AuxiliaryDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CheckIfDeviceHasBeenAdded(e.NewItems);
        }

        private void CheckIfDeviceHasBeenAdded(System.Collections.IEnumerable newItems)
        {
            if (newItems != null)
            {
                // Cast throws InvalidCastException if a new item is not an IEthernetDevice.
                foreach (var device in newItems.Cast<IEthernetDevice>())
                {
                    // m_connectingAddress cannot be null here. Add is disabled while the address is null, and
                    // handlers are attached only while connecting.
                    if (m_connectingAddress.Equals(device.NetworkAddress))
                    {
                        // Hiding ends connecting and unsubscribes these handlers, so the loop
                        // returns after the first match.
                        IsVisible = false;
                        return;
                    }
                }
            }
        }

        private void OnAdd()
        {
            // Rechecks the flag, so an invocation while connecting or with an unusable address
            // does nothing.
            if (!AddCommand.IsExecuteDisabled)
            {
                IsConnecting = true;
            }
        }

        private void OnCancel()
        {
            IsConnecting = false;
        }

        private void UpdateAddCanExecute()
        {
            AddCommand.IsExecuteDisabled = IsConnecting
                                           || m_addressToAdd == null
                                           || m_addressToAdd.Equals(IPAddress.Any)
                                           || m_addressToAdd.Equals(IPAddress.None);
        }

        private static readonly PropertyChangedEventArgs s_isVisibleChangedEventArgs = new PropertyChangedEventArgs("IsVisible");
        private static readonly PropertyChangedEventArgs s_addressToAddChangedEventArgs = new PropertyChangedEventArgs("AddressToAdd");
        private static readonly PropertyChangedEventArgs s_isConnectingChangedEventArgs = new PropertyChangedEventArgs("IsConnecting");
    }
}
