using System;
using System.Linq.Expressions;
using System.Net;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Timers;

using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// View model for a process that changes auxiliary device
    /// properties and provides progress feedback.
    /// </summary>
    public class EditAuxiliaryDevicePropertiesProgressViewModel : DisposableNotifyPropertyChangedBase
    {

        #region "Private Members"

        /// <summary>
        /// An <see cref="EventHandler"/> to notify the user that this progress
        /// view model instance is in progress
        /// </summary>
        private EventHandler m_IsInProgressChanged;

        /// <summary>
        /// Gets the device to be updated.
        /// </summary>
        private IAuxiliaryDevice m_Device;

        /// <summary>
        /// Gets the amount of time to wait before resetting the device
        /// </summary>
        private TimeSpan m_WaitTimeBeforeReset;

        /// <summary>
        /// Indicates whether a delayed device reset is still waiting to be sent
        /// </summary>
        private volatile bool m_IsResetPending;

        #endregion

        #region "Constructors"

        /// <summary>
        /// Initializes a new instance of the <see cref="EditAuxiliaryDevicePropertiesProgressViewModel"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="newName">The new name.</param>
        /// <param name="newIPAddress">The new IP address.</param>
        /// <param name="deviceToAssociateWith">The device to associate the device with</param>
        /// <param name="waitBeforeReset">
        /// An <see cref="TimeSpan"/> to provide the amount of time to wait before resetting the device.
        /// </param>
        public EditAuxiliaryDevicePropertiesProgressViewModel(IAuxiliaryDevice device, string newName, IPAddress newIPAddress, AssociableDeviceViewModel deviceToAssociateWith, TimeSpan waitBeforeReset)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            // Every update needs at least one of a new name, a new address or a device to
            // associate with; the reset on its own is not enough to justify running the process.
            if (string.IsNullOrEmpty(newName) && newIPAddress == null && deviceToAssociateWith == null)
            {
                throw new NotSupportedException("At least one of the device properties must be non-null in order to perform an update.");
            }
            
            m_Device = device;
            m_WaitTimeBeforeReset = waitBeforeReset;
            
            // An empty name counts as no rename, so the rename operation stays null and every
            // check on it later treats it as not requested.
            if (!string.IsNullOrEmpty(newName))
            {
                this.RenameDeviceOperation = new EthernetRenameDeviceOperation(newName);
            }

            if (newIPAddress != null)
            {
                this.UpdateNetworkAddressOperation = new EthernetUpdateNetworkAddressOperation(newIPAddress, null, null);
            }

            if (deviceToAssociateWith != null)
            {
                this.AssociateDeviceOperation = new EthernetAssociateDeviceOperation(deviceToAssociateWith.MetafileName, deviceToAssociateWith.SerialNumber);
            }

            // The reset operation is always created, because every update ends with a reset of the
            // device whichever properties were changed.
            this.ResetDeviceOperation = new EthernetResetDeviceOperation();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the reference is dropped here; the device is not owned by this view model
                // and so is not disposed.
                m_Device = null;

                // Each operation is disposed and nulled so the Is... properties report false after
                // disposal instead of reading a disposed operation.
                if (this.RenameDeviceOperation != null)
                {
                    this.RenameDeviceOperation.Dispose();
                    this.RenameDeviceOperation = null;
                }

                if (this.UpdateNetworkAddressOperation != null)
                {
                    this.UpdateNetworkAddressOperation.Dispose();
                    this.UpdateNetworkAddressOperation = null;
                }

                if (this.AssociateDeviceOperation != null)
                {
                    this.AssociateDeviceOperation.Dispose();
                    this.AssociateDeviceOperation = null;
                }

                if (this.ResetDeviceOperation != null)
                {
                    this.ResetDeviceOperation.Dispose();
                    this.ResetDeviceOperation = null;
                }
            }
        }
        #endregion


        #region "Properties"

        /// <summary>
        /// Gets the rename device operation.
        /// </summary>
        /// <value>The rename device operation.</value>
        public RenameDeviceOperation RenameDeviceOperation
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the Device is currently being renamed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if the Device is currently being renamed;
        /// 	otherwise, <c>false</c>.
        /// </value>
        public bool IsRenaming
        {
            // Only the renaming step counts as in progress; any other step, including one the
            // operation ends on, reads as not renaming.
            get { return this.RenameDeviceOperation != null && this.RenameDeviceOperation.Step == RenameDeviceStep.RenamingDevice; }
        }

        /// <summary>
        /// Gets the update network address operation.
        /// </summary>
        /// <value>The update network address operation.</value>
        public UpdateNetworkAddressOperation UpdateNetworkAddressOperation
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the Device's network address is currently being updated.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if the Device's network address is currently being updated;
        /// 	otherwise, <c>false</c>.
        /// </value>
        public bool IsUpdatingNetworkAddress
        {
            get { return this.UpdateNetworkAddressOperation != null && this.UpdateNetworkAddressOperation.Step == UpdateNetworkAddressStep.UpdatingNetworkAddress; }
        }

        /// <summary>
        /// Gets the associate device operation.
        /// </summary>
        /// <value>The associate device operation.</value>
        public AssociateDeviceOperation AssociateDeviceOperation
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the device is associating with deviceto.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if it [is associating device]; otherwise, <c>false</c>.
        /// </value>
        public bool IsAssociatingDevice
        {
            get { return this.AssociateDeviceOperation != null && this.AssociateDeviceOperation.Step == AssociateDeviceStep.AssociatingDevice; }
        }

        /// <summary>
        /// Gets the reset device operation.
        /// </summary>
        /// <value>The reset device operation.</value>
        public ResetDeviceOperation ResetDeviceOperation
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the device is resetting device.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is resetting device]; otherwise, <c>false</c>.
        /// </value>
        public bool IsResettingDevice
        {
            get { return this.ResetDeviceOperation != null && this.ResetDeviceOperation.Step == ResetDeviceStep.ResettingDevice; }
        }

        /// <summary>
        /// Gets a value indicating whether this viewmodel is in progress.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this viewmodel is in progress; otherwise, <c>false</c>.
        /// </value>
        public bool IsInProgress
        {
            // This is true while any single operation is still contacting the device, so the view
            // stays busy until the last one finishes.
            get { return this.IsRenaming || this.IsUpdatingNetworkAddress || this.IsAssociatingDevice || this.IsResettingDevice || m_IsResetPending; }
        }

        /// <summary>
        /// Occurs when [is in progress changed].
        /// </summary>
        public event EventHandler IsInProgressChanged
        {
            // The handler is combined and swapped with compare-exchange in a loop, so a subscribe
            // racing another subscribe or unsubscribe on another thread retries instead of losing
            // one of them.
            add
            {
                EventHandler handler = this.m_IsInProgressChanged;
                EventHandler assumed;
                do
                {
                    assumed = handler;
                    EventHandler newHandler = (EventHandler)Delegate.Combine(assumed, value);
                    handler = Interlocked.CompareExchange(ref this.m_IsInProgressChanged, newHandler, assumed);
                } while (handler != assumed);
            }
            remove
            {
                // Removal uses the same retry loop as add, so concurrent unsubscribes never
                // overwrite each other's result.
                EventHandler handler = this.m_IsInProgressChanged;
                EventHandler assumed;
                do
                {
                    assumed = handler;
                    EventHandler removeHandler = (EventHandler)Delegate.Remove(assumed, value);
                    handler = Interlocked.CompareExchange(ref this.m_IsInProgressChanged, removeHandler, assumed);
                } while (handler != assumed);
            }
        }

        /// <summary>
        /// Called when [is in progress changed].
        /// </summary>
        private void OnIsInProgressChanged()
        {
            // The field is read twice, so a handler removed on another thread between the check
            // and the call can still leave it null at the call.
            if (this.m_IsInProgressChanged != null)
            {
                this.m_IsInProgressChanged(this, EventArgs.Empty);
            }
            // Bindings on IsInProgress are notified along with the event, so both kinds of
            // listener see the same change.
            this.OnPropertyChanged(() => this.IsInProgress);
        }

        #endregion

        /// <summary>
        /// Updates this instance.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public void Update()
        {
            if (this.RenameDeviceOperation != null)
            {
                // The handler is attached before the operation begins, so a step change raised
                // straight away is not missed.
                this.RenameDeviceOperation.StepChanged += this.RenameDeviceOperation_StepChanged;
                m_Device.BeginRename(this.RenameDeviceOperation);
            }
            // This raises the change once after the rename starts so the view picks up the busy
            // state before the other operations are begun.
            OnIsInProgressChanged();

            if (this.UpdateNetworkAddressOperation != null)
            {
                this.UpdateNetworkAddressOperation.StepChanged += this.UpdateNetworkAddressOperation_StepChanged;
                m_Device.BeginNetworkAddressChange(this.UpdateNetworkAddressOperation);
            }

            if(this.AssociateDeviceOperation != null)
            {
                this.AssociateDeviceOperation.StepChanged += this.AssociateDeviceOperation_StepChanged;
                m_Device.BeginAssociation(this.AssociateDeviceOperation);
            }

            // A positive wait postpones the reset so the earlier operations can complete first; a
            // zero or negative wait resets straight away on the calling thread.
            if (m_WaitTimeBeforeReset > TimeSpan.Zero)
            {
                // The timer gets the wait in milliseconds, for example 2.5 seconds becomes 2500.
                System.Timers.Timer timer = new System.Timers.Timer(m_WaitTimeBeforeReset.TotalMilliseconds);
                timer.Elapsed += OnTimer;
                // With AutoReset off the timer fires only once, so the reset cannot be sent twice.
                timer.AutoReset = false;
                m_IsResetPending = true;
                OnIsInProgressChanged();
                timer.Start();
            }
            else
            {
                this.Reset();
            }

        }

        /// <summary>
        /// Called when [timer].
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        void OnTimer(Object source, ElapsedEventArgs e)
        {
            //Stop the timer
            ((System.Timers.Timer)source).Stop();

            // This runs on a thread-pool thread rather than the caller's thread, so the step and
            // property-change events raised by the reset arrive on that thread too.
            this.Reset();
            m_IsResetPending = false;
            OnIsInProgressChanged();
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        private void Reset()
        {
            // The handler is attached before the reset is sent, so the first step change is seen.
            this.ResetDeviceOperation.StepChanged += this.ResetDeviceOperation_StepChanged;
            m_Device.ResetDevice(this.ResetDeviceOperation);
        }

        /// <summary>
        /// Handles the StepChanged event of the RenameDeviceOperation_StepChanged control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void RenameDeviceOperation_StepChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(() => this.IsRenaming);
            OnIsInProgressChanged();
            // Once the operation leaves its contacting steps the handler detaches, so no further
            // step changes reach this view model.
            if (!this.IsRenaming)
            {
                this.RenameDeviceOperation.StepChanged -= this.RenameDeviceOperation_StepChanged;
            }
        }

        /// <summary>
        /// Handles the StepChanged event of the UpdateNetworkAddressOperation_StepChanged control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void UpdateNetworkAddressOperation_StepChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(() => this.IsUpdatingNetworkAddress);
            OnIsInProgressChanged();
            // As with the rename, the handler detaches as soon as the address update is no longer
            // contacting the device.
            if (!this.IsUpdatingNetworkAddress)
            {
                this.UpdateNetworkAddressOperation.StepChanged -= this.UpdateNetworkAddressOperation_StepChanged;
            }
        }

        /// <summary>
        /// Handles the StepChanged event of the AssociateDeviceOperation_StepChanged control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void AssociateDeviceOperation_StepChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(() => this.IsAssociatingDevice);
            OnIsInProgressChanged();
            // As with the rename, the handler detaches as soon as the association is no longer
            // contacting the device.
            if (!this.IsAssociatingDevice)
            {
                this.AssociateDeviceOperation.StepChanged -= this.AssociateDeviceOperation_StepChanged;
            }
        }

        /// <summary>
        /// Handles the StepChanged event of the ResetDeviceOperation_StepChanged control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void ResetDeviceOperation_StepChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(() => this.IsResettingDevice);
            OnIsInProgressChanged();
            // As with the rename, the handler detaches as soon as the reset is no longer
            // contacting the device.
            if (!this.IsResettingDevice)
            {
                this.ResetDeviceOperation.StepChanged -= this.ResetDeviceOperation_StepChanged;
            }
        }
    }
}
