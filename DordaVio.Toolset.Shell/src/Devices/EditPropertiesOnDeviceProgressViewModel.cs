using System;
using System.Net;
using System.Windows.Threading;

using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Defines the view model to use when reporting progress for the device properties editing process.
    /// </summary>
    public class EditPropertiesOnDeviceProgressViewModel
        : DisposableNotifyPropertyChangedBase
    {
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="ethernetService"/> is <see langword="null" />.</para>
        /// <para>-or-</para>
        /// <para><paramref name="device"/> is <see langword="null" />.</para>
        /// </exception>
        /// <exception cref="System.NotSupportedException">
        /// <para><paramref name="newId"/> is <see langword="null" /> or empty, <paramref name="newIPAddress"/> or <paramref name="newSubnetMask"/> is <see langword="null" />, and <paramref name="deviceToAssociateWith"/> is <see langword="null" />.</para>
        /// </exception>
        public EditPropertiesOnDeviceProgressViewModel(EthernetService ethernetService, IEthernetDevice device, string newId, IPAddress newIPAddress, IPAddress newSubnetMask, DeviceKey deviceToAssociateWith, TimeSpan waitBeforeReset)
        {
            if (null == ethernetService)
            {
                throw new ArgumentNullException("ethernetService");
            }

            if (null == device)
            {
                throw new ArgumentNullException("device");
            }

            // The guard rejects only the case where nothing would change. An IP address without a
            // subnet mask counts as no address change here, yet a non-null address alone still
            // builds the update operation below.
            if (string.IsNullOrEmpty(newId) && (newIPAddress is null || newSubnetMask is null) && null == deviceToAssociateWith)
            {
                throw new NotSupportedException("At least one of the device properties must be non-null in order to perform an update.");
            }

            m_device = device;
            // Null when the device lacks auxiliary features. Rename and association then never
            // start.
            m_auxiliaryDevice = device as IAuxiliaryDevice;

            // Prepare the renames operation
            if (!string.IsNullOrEmpty(newId) && null != m_auxiliaryDevice)
            {
                RenameDeviceOperation = new EthernetRenameDeviceOperation(newId);
                RenameDeviceOperation.StepChanged += RenameDeviceOperation_StepChanged;
            }
            

            // Prepare the update network address operation
            if (null != newIPAddress)
            {
                // The new subnet mask may be null here when only an address is given.
                UpdateNetworkAddressOperation = new EthernetUpdateNetworkAddressOperation(newIPAddress, newSubnetMask, ethernetService.Discovery);
                UpdateNetworkAddressOperation.StepChanged += UpdateNetworkAddressOperation_StepChanged;
            }            

            // Prepare the associate device operation
            if (null != deviceToAssociateWith)
            {
                AssociateDeviceOperation = new EthernetAssociateDeviceOperation(deviceToAssociateWith.MetafileName, deviceToAssociateWith.SerialNumber);
                AssociateDeviceOperation.StepChanged += AssociateDeviceOperation_StepChanged;
            }

            // Prepare the reset device operation
            ResetDeviceOperation = new EthernetResetDeviceOperation(
                ethernetService, 
                device, 
                string.IsNullOrEmpty(newId) ? device.Id : newId,  
                newIPAddress ?? device.NetworkAddress);

            ResetDeviceOperation.StepChanged += ResetDeviceOperation_StepChanged;

            // A zero or negative wait leaves m_resetTimer null, which UpdateDevice uses to choose
            // an immediate reset.
            if (waitBeforeReset > TimeSpan.Zero)
            {
                m_resetTimer = new DispatcherTimer() { Interval = waitBeforeReset };
                m_resetTimer.Tick += m_resetTimer_Tick;
            }                        

            // Reconnection changes IsDeviceDisconnected. The handler is detached in Dispose so the
            // device does not keep this view model alive.
            m_device.IsConnectedChanged += m_device_IsConnectedChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {                
                // Stop before detaching, so a pending Tick cannot reset the device after disposal.
                if (null != m_resetTimer)
                {
                    m_resetTimer.Stop();
                    m_resetTimer.Tick -= m_resetTimer_Tick;
                    m_resetTimer = null;
                }

                // Handle the disposal of the RenameDeviceOperation instance (if any)
                if (null != RenameDeviceOperation)
                {
                    // Each operation's handler is detached before the operation is disposed, so no
                    // step change reaches a disposed view model.
                    RenameDeviceOperation.StepChanged -= RenameDeviceOperation_StepChanged;
                    RenameDeviceOperation.Dispose();
                    RenameDeviceOperation = null;
                }

                // Handle the disposal of the UpdateNetworkAddressOperation instance (if any)
                if (null != UpdateNetworkAddressOperation)
                {
                    UpdateNetworkAddressOperation.StepChanged -= UpdateNetworkAddressOperation_StepChanged;
                    UpdateNetworkAddressOperation.Dispose();
                    UpdateNetworkAddressOperation = null;
                }

                // Handle the disposal of the AssociateDeviceOperation instance (if any)
                if (null != AssociateDeviceOperation)
                {
                    AssociateDeviceOperation.StepChanged -= AssociateDeviceOperation_StepChanged;
                    AssociateDeviceOperation.Dispose();
                    AssociateDeviceOperation = null;
                }

                // Handle the disposal of the ResetDeviceOperation instance (if any) 
                if (null != ResetDeviceOperation)
                {
                    ResetDeviceOperation.StepChanged -= ResetDeviceOperation_StepChanged;                    
                    ResetDeviceOperation.Dispose();
                    ResetDeviceOperation = null;
                }

                // m_device is never null here because the constructor rejects a null device.
                m_device.IsConnectedChanged -= m_device_IsConnectedChanged;
            }
        }

        /// <summary>
        /// Gets the object defining the device renaming operation. This property value can be <see langword="null" />.
        /// </summary>
        public RenameDeviceOperation RenameDeviceOperation { get; private set; }

        /// <summary>
        /// Gets whether the device renaming is ongoing.
        /// </summary>
        public bool IsRenaming => null != RenameDeviceOperation && RenameDeviceStep.RenamingDevice == RenameDeviceOperation.Step;

        /// <summary>
        /// Gets whether the device renaming is pending.
        /// </summary>
        private bool IsRenamePending => null != RenameDeviceOperation && RenameDeviceStep.Initializing == RenameDeviceOperation.Step;

        /// <summary>
        /// Gets the object defining the update network address operation. This property value can be <see langword="null" />.
        /// </summary>
        public UpdateNetworkAddressOperation UpdateNetworkAddressOperation { get; private set; }

        /// <summary>
        /// Gets whether the update network address operation is ongoing. 
        /// </summary>
        public bool IsUpdatingNetworkAddress => null != UpdateNetworkAddressOperation && UpdateNetworkAddressStep.UpdatingNetworkAddress == UpdateNetworkAddressOperation.Step;

        /// <summary>
        /// Gets whether the updating network address is pending.
        /// </summary>
        private bool IsUpdateNetworkAddressPending => null != UpdateNetworkAddressOperation && UpdateNetworkAddressStep.Initializing == UpdateNetworkAddressOperation.Step;

        /// <summary>
        /// Gets the object defining the device account association operation.  This property value can be <see langword="null" />.
        /// </summary>
        public AssociateDeviceOperation AssociateDeviceOperation { get; private set; }

        /// <summary>
        /// Gets whether the associate device operation is ongoing. 
        /// </summary>
        public bool IsAssociatingDevice => null != AssociateDeviceOperation && AssociateDeviceStep.AssociatingDevice == AssociateDeviceOperation.Step;

        /// <summary>
        /// Gets whether the associate device operation is pending.
        /// </summary>
        private bool IsAssociateDevicePending => null != AssociateDeviceOperation && AssociateDeviceStep.Initializing == AssociateDeviceOperation.Step;

        /// <summary>
        /// Gets the object defining the reset device operation. This property can be <see langword="null" />.
        /// </summary>
        public ResetDeviceOperation ResetDeviceOperation { get; private set; }

        /// <summary>
        /// Gets whether the device is currently being reset to commit the operation. 
        /// </summary>
        public bool IsResettingDevice => null != ResetDeviceOperation && ResetDeviceStep.ResettingDevice == ResetDeviceOperation.Step;

        /// <summary>
        /// Gets whether the reset operation is pending.
        /// </summary>
        private bool IsResetDevicePending => null != ResetDeviceOperation && ResetDeviceStep.Initializing == ResetDeviceOperation.Step;

        /// <summary>
        /// Gets whether the device is currently disconnected.
        /// </summary>
        public bool IsDeviceDisconnected => !m_device.IsConnected && !IsResettingDevice && !IsUpdatingNetworkAddress;

        /// <summary>
        /// Gets whether the progress reporting is currently ongoing.
        /// </summary>
        public bool IsInProgress => IsRenamePending || IsRenaming || IsUpdateNetworkAddressPending || IsUpdatingNetworkAddress || IsAssociateDevicePending || IsAssociatingDevice || IsResetDevicePending || IsResettingDevice;
        
        /// <summary>
        /// Raised together with the IsInProgress property notification.
        /// </summary>
        public event EventHandler IsInProgressChanged;
        /// <summary>
        /// The notification argument objects are cached so that repeated step changes allocate
        /// nothing.
        /// </summary>
        private static readonly System.ComponentModel.PropertyChangedEventArgs s_isInProgressChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("IsInProgress");

        private static readonly System.ComponentModel.PropertyChangedEventArgs s_isRenamingChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("IsRenaming");
        private static readonly System.ComponentModel.PropertyChangedEventArgs s_isUpdatingNetworkAddressChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("IsUpdatingNetworkAddress");
        private static readonly System.ComponentModel.PropertyChangedEventArgs s_isAssociatingDeviceChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("IsAssociatingDevice");
        private static readonly System.ComponentModel.PropertyChangedEventArgs s_isResettingDeviceChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("IsResettingDevice");
        private static readonly System.ComponentModel.PropertyChangedEventArgs s_isDeviceDisconnectedChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("IsDeviceDisconnected");

        /// <summary>
        /// Raises both the IsInProgressChanged event and the IsInProgress property notification.
        /// </summary>
        private void OnIsInProgressChanged() 
        {
            // Both the plain event and the property notification are raised, so code holding
            // either subscription sees the change.
            IsInProgressChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(s_isInProgressChangedEventArgs);
        }

        /// <summary>
        /// Starts every prepared operation in the order rename, network address, association, then
        /// reset. The reset comes last because it persists the other changes.
        /// </summary>
        public void UpdateDevice()
        {
            // Rename the device
            if (null != RenameDeviceOperation)
            {
                // The rename operation is only created for an IAuxiliaryDevice, so it is always
                // started here.
                m_auxiliaryDevice?.BeginRename(RenameDeviceOperation);
            }

            // We still need to indicate that we are "in progress" while no operation might be ongoing if all properties are null
            OnIsInProgressChanged();
            
            // Updates the network address
            if (null != UpdateNetworkAddressOperation)
            {
                // The network address change runs on every IEthernetDevice, with no auxiliary
                // support needed.
                m_device.BeginNetworkAddressChange(UpdateNetworkAddressOperation);
            }

            // Associate the device with the account
            if (null != AssociateDeviceOperation)
            {
                // The association is skipped the same way for devices without auxiliary support.
                m_auxiliaryDevice?.BeginAssociation(AssociateDeviceOperation);
            }
            
            // Reset the device for the changes to be persisted
            if (null != m_resetTimer)
            {
                // A positive waitBeforeReset defers the reset to the dispatcher thread. A zero or
                // negative wait never creates the timer and resets immediately.
                m_resetTimer.Start();
            }
            else
            {
                // With no delay the reset is requested right after the other Begin calls, so it
                // does not wait for them to finish.
                m_device.ResetDevice(ResetDeviceOperation);
            }
        }

        private void m_resetTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once, so the reset is requested a single time
            // per UpdateDevice call.
            m_resetTimer.Stop();
            m_device.ResetDevice(ResetDeviceOperation);
        }

        private void RenameDeviceOperation_StepChanged(object sender, EventArgs e) 
        {
            // Each step change can move IsInProgress, so it is re-raised alongside the operation's
            // own flag.
            OnPropertyChanged(s_isRenamingChangedEventArgs);
            OnIsInProgressChanged();            
        }

        private void UpdateNetworkAddressOperation_StepChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_isUpdatingNetworkAddressChangedEventArgs);
            OnIsInProgressChanged();            
        }

        private void AssociateDeviceOperation_StepChanged(object sender, EventArgs e)
        {            
            OnPropertyChanged(s_isAssociatingDeviceChangedEventArgs);
            OnIsInProgressChanged();
        }

        private void ResetDeviceOperation_StepChanged(object sender, EventArgs e)
        {                        
            OnPropertyChanged(s_isResettingDeviceChangedEventArgs);
            // A reset drops the connection on purpose, so IsDeviceDisconnected is re-evaluated
            // whenever the reset step changes.
            OnPropertyChanged(s_isDeviceDisconnectedChangedEventArgs);
            OnIsInProgressChanged();
        }

        private void m_device_IsConnectedChanged(object sender, EventArgs e)
        {                                    
            // Only the disconnected flag depends on the connection state. IsInProgress does not.
            OnPropertyChanged(s_isDeviceDisconnectedChangedEventArgs);
        }

        // The device to perform the properties update on.
        private readonly IEthernetDevice m_device;

        // The device to perform the auxiliary properties update on. This can be null if the m_device instance does not support auxiliary device features.
        private readonly IAuxiliaryDevice m_auxiliaryDevice;

        // The timer to use to wait before resetting the device for the new properties to be persisted.
        private DispatcherTimer m_resetTimer;
    }
}
