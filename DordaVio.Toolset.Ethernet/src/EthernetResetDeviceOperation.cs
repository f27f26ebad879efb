using System;
using System.Collections.Specialized;
using System.Net;
using System.Windows.Threading;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using Research = DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// A Ethernet reset device operation.
    /// </summary>
    public sealed class EthernetResetDeviceOperation : ResetDeviceOperation, IEthernetDeviceOperation
    {
        #region Fields

        /// <summary>
        /// The dispatcher is readonly and never set to null here, but callbacks still check
        /// m_isDisposed first.
        /// </summary>
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher; // We must retain our own dispatcher reference as some off-thread callbacks can occur after the operation has been disposed of.
        private OSUtilitySocketHandler m_utilitySocketHandler;
        private bool m_isDisposed;
        private string m_deviceId; // This is only required for additional debugging, so if we ever hit any issues, we at least have a friendly id for the device.

        private Action<bool> m_onCompleted;
        private const string s_logSource = "EthernetResetDeviceOperation";

        private EthernetService m_ethernetService;
        private IEthernetDevice m_device;
        /// <summary>
        /// The device is expected to reappear with this id and this address; both must match before
        /// the reset counts as complete.
        /// </summary>
        private readonly string m_idAfterReset;
        private readonly IPAddress m_networkAddressAfterReset;
        private readonly AuxiliaryDeviceKey m_auxiliaryKeyBeforeReset;
        /// <summary>
        /// This is set only when the device's id will change and the key cannot update its id, so
        /// the device will be found again under a new key.
        /// </summary>
        private AuxiliaryDeviceKey m_replacementAuxiliaryKeyAfterReset;

        private DispatcherTimer m_timer;
        private INotifyCollectionChanged m_discoveredDevices;

        /// <summary>
        /// The 30 second window starts only once the device acknowledges the reset request, not
        /// when the request is sent.
        /// </summary>
        private static readonly TimeSpan s_resetTimeout = TimeSpan.FromSeconds(30);

        #endregion

        #region Initialisation

        /// <summary>
        /// Initializes a new instance of the <see cref="EthernetResetDeviceOperation"/> class.
        /// </summary>
        public EthernetResetDeviceOperation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EthernetResetDeviceOperation"/> class.
        /// </summary>
        /// <param name="ethernetService">The <see cref="EthernetService"/> that the <paramref name="device"/> is hosted by.</param>
        /// <param name="device">The <see cref="IEthernetDevice"/> that will be reset.</param>
        /// <param name="idAfterReset">A <see cref="String"/> containing the id of the device as it will be observed after reset has completed.</param>
        /// <param name="networkAddressAfterReset">An <see cref="IPAddress"/> containing the network address of the device as it will be observed after reset has completed.</param>
        /// <exception cref="ArgumentNullException"><paramref name="ethernetService"/> is <see langword="null"/>.
        /// -or-
        /// <paramref name="device"/> is <see langword="null"/>.
        /// -or-
        /// <paramref name="idAfterReset"/> is <see langword="null"/> or an empty string.
        /// -or-
        /// <paramref name="networkAddressAfterReset"/> is <see langword="null"/>.</exception>
        public EthernetResetDeviceOperation(EthernetService ethernetService, IEthernetDevice device, string idAfterReset, IPAddress networkAddressAfterReset)
        {
            // Check arguments
            if (ethernetService == null) throw new ArgumentNullException("ethernetService");
            // Every argument must be given before the object is created, because Start relies on
            // each of them without further checks.
            if (device == null) throw new ArgumentNullException("device");
            if (String.IsNullOrEmpty(idAfterReset)) throw new ArgumentNullException("idAfterReset");
            if (networkAddressAfterReset == null) throw new ArgumentNullException("networkAddressAfterReset");

            m_ethernetService = ethernetService;
            m_device = device;

            IAuxiliaryDevice auxiliaryDevice = device as IAuxiliaryDevice;

            // A device that is not an auxiliary device leaves the key null, and Start then follows
            // the IResettableDevice path.
            if (auxiliaryDevice != null)
                m_auxiliaryKeyBeforeReset = auxiliaryDevice.Key;

            m_idAfterReset = idAfterReset;
            m_networkAddressAfterReset = networkAddressAfterReset;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">if set to <see langword="true"/> disposing is in progress.</param>
        protected override void Dispose(bool disposing)
        {
            // The disposed flag is set first, so any callback that runs during teardown sees it
            // and stops.
            if (disposing)
            {
                m_isDisposed = true;

                KillTimer();

                if (m_ethernetService != null)
                {
                    m_ethernetService = null;
                }

                if (m_discoveredDevices != null)
                {
                    // Dispose must unsubscribe from the same events Start subscribed to, chosen by
                    // the same key test.
                    m_discoveredDevices.CollectionChanged -= m_discoveredDevices_CollectionChanged;
                    m_discoveredDevices = null;
                }

                if (m_utilitySocketHandler != null)
                {
                    m_utilitySocketHandler.MessageReceived -= m_utilitySocketHandler_MessageReceived;
                    
                    // Device events are unsubscribed only when a socket handler exists, which is
                    // true only once Start has run.
                    if (m_device != null)
                    {
                        if (m_auxiliaryKeyBeforeReset != null)
                        {
                            // Which device event gets unsubscribed follows the key test used in
                            // Start.
                            m_device.IsConnectedChanged -= m_device_IsConnectedChanged;
                        }
                        else
                        {
                            IResettableDevice resettableDevice = m_device as IResettableDevice;

                            if (resettableDevice != null)
                                resettableDevice.ResetDetected -= resettableDevice_ResetDetected;
                        }
                    }

                    m_utilitySocketHandler = null;
                }

                m_device = null;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region IEthernetDeviceOperation Implementation

        /// <summary>
        /// Starts the operation.
        /// </summary>
        /// <param name="utilitySocketHandler">The <see cref="OSUtilitySocketHandler"/> to use for IP utility communication with the target device.</param>
        /// <param name="deviceId">The device id of the device to name.</param>
        /// <param name="endPoint">The <see cref="IPEndPoint"/> of the device to name.</param>
        /// <param name="onCompleted">A <see cref="Action"/> to call upon operation completion.</param>
        /// <exception cref="ArgumentNullException"><paramref name="utilitySocketHandler"/> is <see langword="null"/>.
        /// -or-
        /// <paramref name="deviceId"/> is <see langword="null"/> or an empty <see cref="string"/>.
        /// -or-
        /// <paramref name="onCompleted"/> is <see langword="null"/>.</exception>
        /// <exception cref="ObjectDisposedException">The instance has already been disposed.</exception>
        void IEthernetDeviceOperation.Start(OSUtilitySocketHandler utilitySocketHandler, string deviceId, IPEndPoint endPoint, Action<bool> onCompleted)
        {
            // Check Arguments
            if (utilitySocketHandler == null) throw new ArgumentNullException("utilitySocketHandler");
            if (String.IsNullOrEmpty(deviceId)) throw new ArgumentNullException("deviceId");
            if (onCompleted == null) throw new ArgumentNullException("onCompleted");
            // Once disposed, the operation cannot be started again.
            if (m_isDisposed) throw new ObjectDisposedException("EthernetRenameDeviceOperation");

            // Save Parameters
            m_deviceId = deviceId;
            m_onCompleted = onCompleted;

            if (m_auxiliaryKeyBeforeReset != null)
            {
                // A key that cannot take a new id is matched under a replacement key built with
                // the new id. Until that key shows up among the discovered devices, completion is
                // not reported through it.
                if (!m_auxiliaryKeyBeforeReset.CanUpdateId && m_auxiliaryKeyBeforeReset.Id != m_idAfterReset)
                {
                    m_discoveredDevices = m_ethernetService.Discovery.DevicesOnNetwork;
                    m_discoveredDevices.CollectionChanged += m_discoveredDevices_CollectionChanged;
                    m_replacementAuxiliaryKeyAfterReset = new AuxiliaryDeviceKey(m_auxiliaryKeyBeforeReset.DeviceName, m_auxiliaryKeyBeforeReset.IsLittleEndian, m_auxiliaryKeyBeforeReset.SerialNumber, m_idAfterReset);
                }

                // Auxiliary devices signal that they are back through their connection state, not
                // through ResetDetected.
                m_device.IsConnectedChanged += m_device_IsConnectedChanged;
            }
            else
            {
                IResettableDevice resettableDevice = m_device as IResettableDevice;

                if (resettableDevice != null)
                {
                    resettableDevice.ResetDetected += resettableDevice_ResetDetected;
                    // The device is told to expect a reset before the request is sent, so that it
                    // is not treated as gone while it restarts.
                    resettableDevice.ExpectReset();
                }
            }

            // The timer is created here but not started; the acknowledgement handler starts it.
            m_timer = new DispatcherTimer()
            {
                Interval = s_resetTimeout
            };
            m_timer.Tick += m_timer_Tick;

            m_utilitySocketHandler = utilitySocketHandler;
            m_utilitySocketHandler.MessageReceived += m_utilitySocketHandler_MessageReceived;

            Research.Log.Add(Research.Severity.Information, s_logSource, "Requesting reset: {0} - {1}", m_deviceId, endPoint);

            // The step is set before the request is sent, so that a quick acknowledgement passes
            // the Resetting check in the handler.
            Step = ResetDeviceStep.ResettingDevice;

            // Make the request
            m_utilitySocketHandler.SendMessage(new ResetRequestMessage(), endPoint, OnResetResponseTimedOut);
        }

        /// <summary>
        /// Handles received messages from the utility socket.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the event.</param>
        /// <param name="e">The <see cref="OSUtilityMessageReceivedEventArgs"/> instance containing event data.</param>
        private void m_utilitySocketHandler_MessageReceived(object sender, OSUtilityMessageReceivedEventArgs e)
        {
            // Check whether this is an acknowledge message
            if (Step == ResetDeviceStep.ResettingDevice && !m_isDisposed)
            {
                AcknowledgementMessage message = e.Message as AcknowledgementMessage;

                // Only an acknowledgement of ResetRequest counts. Unlike the other operations, any
                // other message is ignored instead of failing the operation.
                if (message != null && message.RequestedOperation == UtilityMessageId.ResetRequest)
                {
                    if (message.ErrorCode == OSError.Success)
                    {
                        Research.Log.Add(Research.Severity.Information, s_logSource, "Waiting for device to reset: {0}", m_deviceId);

                        // Start the timer since the request has been acknowledge and we're waiting to
                        // hear the reset message
                        if (!m_timer.IsEnabled)
                        {
                            // The IsEnabled check stops a repeated acknowledgement from restarting
                            // the timer.
                            m_timer.Start();
                        }
                    }
                    else
                    {
                        FinishStep(Research.Severity.Error, ResetDeviceStep.Error, "Failed to reset: {0} - {1}", m_deviceId, message.ErrorCode);
                    }
                }
            }
        }

        /// <summary>
        /// Handles reset detection of the device being reset.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing event data.</param>
        private void resettableDevice_ResetDetected(object sender, EventArgs e)
        {
            // A reset counts only if the device comes back with both the new id and the new
            // address. If only one matches, the operation waits until the timer runs out.
            if (m_device.Id == m_idAfterReset && m_device.NetworkAddress.Equals(m_networkAddressAfterReset))
            {
                if (Step == ResetDeviceStep.ResettingDevice)
                {
                    FinishStep(Research.Severity.Information, ResetDeviceStep.Completed, "Device reset: {0}", m_idAfterReset);
                }
            }
        }

        /// <summary>
        /// Handles changes in the connectedness of the auxiliary device being reset.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing event data.</param>
        private void m_device_IsConnectedChanged(object sender, EventArgs e)
        {
            if (m_device.IsConnected)
            {
                if (m_device.Id == m_idAfterReset && m_device.NetworkAddress.Equals(m_networkAddressAfterReset))
                {
                    if (Step == ResetDeviceStep.ResettingDevice)
                    {
                        FinishStep(Research.Severity.Information, ResetDeviceStep.Completed, "Device reset: {0}", m_idAfterReset);
                    }
                }
            }
            else
            {
                switch (Step)
                {
                    case ResetDeviceStep.ResettingDevice:
                    {
                        // Losing the connection while the reset runs is expected, so it is only
                        // logged.
                        Research.Log.Add(Research.Severity.Information, s_logSource, "Waiting for device to reconnect: {0}", m_deviceId);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles possible replacement auxiliary device discovery.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing event data.</param>
        private void m_discoveredDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // This relies on the discovered-devices list carrying AuxiliaryDeviceKey items, and on
            // Contains finding the replacement key by the key's own equality.
            if (e.NewItems != null && e.NewItems.Contains(m_replacementAuxiliaryKeyAfterReset))
            {
                if (Step == ResetDeviceStep.ResettingDevice)
                {
                    // Completion is reported first; only then is the old key removed and the
                    // replacement key added to the service collection.
                    FinishStep(Research.Severity.Information, ResetDeviceStep.Completed, "Device reset: {0}", m_idAfterReset);

                    bool canDispose;
                    // canDispose is not used here. The old device may be kept if it is expecting a
                    // reset, but the replacement key is added anyway.
                    m_ethernetService.AuxiliaryDevices.Remove(m_auxiliaryKeyBeforeReset, out canDispose);
                    m_ethernetService.AuxiliaryDevices.Add(m_replacementAuxiliaryKeyAfterReset);
                }
            }
        }

        /// <summary>
        /// Called when the operation has timed out waiting for a response acknowledgement from the device being reset.
        /// </summary>
        private void OnResetResponseTimedOut()
        {
            if (!m_isDisposed)
            {
                // The acknowledgement timeout can arrive on another thread, so it is re-posted to
                // the captured dispatcher.
                if (m_dispatcher.CheckAccess())
                {
                    // Ensure that we're still in the same step
                    if (Step == ResetDeviceStep.ResettingDevice)
                    {
                        // This runs only if the step is still Resetting. After a successful
                        // acknowledgement the step stays Resetting, so this callback can end the
                        // operation before the 30 second timer does.
                        FinishStep(Research.Severity.Warning, ResetDeviceStep.TimedOut, "Timed out waiting for device reset response: {0}", m_deviceId);
                    }
                }
                else
                {
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnResetResponseTimedOut));
                }
            }
        }

        /// <summary>
        /// Handles reset timeout events.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing event data.</param>
        private void m_timer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped before the step check, so it fires at most once.
            KillTimer();

            if (Step == ResetDeviceStep.Initializing || Step == ResetDeviceStep.ResettingDevice)
            {
                FinishStep(Research.Severity.Warning, ResetDeviceStep.TimedOut, "Timed out waiting for device to reset: {0}", m_deviceId);
            }
        }

        /// <summary>
        /// Finishes the current step of the reset operation.
        /// </summary>
        /// <param name="severity">A <see cref="Severity"/> representing the severity of the step outcome.</param>
        /// <param name="step">The <see cref="ResetDeviceStep"/> resulting from the current step.</param>
        /// <param name="description">A required description of the step outcome.</param>
        /// <param name="values">An optional array of values to go with the description.</param>
        private void FinishStep(Research.Severity severity, ResetDeviceStep step, string description, params object[] values)
        {
            // Log
            Research.Log.Add(severity, s_logSource, description, values);

            // Notify upon completion
            switch (severity)
            {
                case Research.Severity.Information:
                    // After a successful reset, the remote address added for the new address is
                    // dropped from discovery. Discovery may be null, so the call is skipped in
                    // that case.
                    m_ethernetService.Discovery?.RemoveRemoteAddress(m_networkAddressAfterReset);
                    m_onCompleted(true);
                    break;

                default:
                    if (!Enum.IsDefined(typeof(Research.Severity), severity))
                        throw new UnexpectedEnumValueException("severity", (int)severity, typeof(Research.Severity));
                    m_onCompleted(false);
                    break;

                case Research.Severity.Detail:
                    throw new NotSupportedException();
            }

            // Update the Step
            Step = step;
        }

        /// <summary>
        /// Cancels the operation.
        /// </summary>
        void IEthernetDeviceOperation.Cancel()
        {
            // Cancelling a finished operation changes nothing. Cancel never calls the completion
            // callback.
            if (Step != ResetDeviceStep.Error && Step != ResetDeviceStep.Completed)
            {
                // Log
                Research.Log.Add(Research.Severity.Error, s_logSource, "Cancelled reset of device '{0}'", m_deviceId);

                // Update the Step
                Step = ResetDeviceStep.Error;
            }
        }

        /// <summary>
        /// Disposes of the timer.
        /// </summary>
        private void KillTimer()
        {
            if (m_timer != null)
            {
                // Stopping the timer does not remove the Tick handler; the field is set to null so
                // the timer is not stopped twice.
                m_timer.Stop();
                m_timer = null;
            }
        }

        #endregion
    }
}
