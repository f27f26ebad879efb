using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Windows.Threading;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Discovery;
using Qualefen.Chp.Communication.OSMessages;
using Research = DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// An Ethernet update network address operation.
    /// </summary>
    public sealed class EthernetUpdateNetworkAddressOperation : UpdateNetworkAddressOperation, IEthernetDeviceOperation
    {
        #region Fields

        /// <summary>
        /// Dispose sets this field to null, so the timeout callback checks m_isDisposed first.
        /// </summary>
        private Dispatcher m_dispatcher; // We must retain our own dispatcher reference as some off-thread callbacks can occur after the operation has been disposed of.
        private OSUtilitySocketHandler m_utilitySocketHandler;
        private bool m_isDisposed;
        private string m_deviceName; // This is only required for additional debugging, so if we ever hit any issues, we at least have a friendly name for the device.

        private Action<bool> m_onCompleted;
        private const string s_logSource = "EthernetUpdateNetworkAddressOperation";

        private readonly EthernetDiscovery m_ethernetDiscovery;

        #endregion

        #region Initialisation

        /// <summary>
        /// Initializes a new instance of the <see cref="EthernetUpdateNetworkAddressOperation"/> class.
        /// </summary>
        /// <param name="address">An <see cref="IPAddress"/> value representing the network address to set on the target device.</param>
        /// <param name="subnetMask">An <see cref="IPAddress"/> value representing the subnet mask to set on the target device.</param>
        /// <param name="discovery">The <see cref="EthernetDiscovery"/> for the <see cref="EthernetService"/>.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Message may not be handled until much later - do not dispose.")]
        public EthernetUpdateNetworkAddressOperation(IPAddress address, IPAddress subnetMask, EthernetDiscovery discovery)
            : base(address, subnetMask)
        {
            // The dispatcher of the constructing thread is captured, so timeouts are marshalled
            // back to that thread.
            m_dispatcher = Dispatcher.CurrentDispatcher;
            // Discovery may be null; in that case the temporary remote address is not added.
            m_ethernetDiscovery = discovery;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">if set to <see langword="true"/> disposing is in progress.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_utilitySocketHandler != null)
                {
                    m_utilitySocketHandler.MessageReceived -= m_utilitySocketHandler_MessageReceived;
                    m_utilitySocketHandler = null;
                }

                m_dispatcher = null;
                m_isDisposed = true;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region IEthernetDeviceOperation Implementation

        /// <summary>
        /// Starts the operation.
        /// </summary>
        /// <param name="utilitySocketHandler">The <see cref="OSUtilitySocketHandler"/> to use for IP utility communication with the target device.</param>
        /// <param name="deviceName">The <see cref="String"/> value representing the device being configured.</param>
        /// <param name="endPoint">The <see cref="IPEndPoint"/> to associate with the target device.</param>
        /// <param name="onCompleted">A <see cref="Action"/> to call upon operation completion.</param>
        /// <exception cref="ArgumentNullException"><paramref name="utilitySocketHandler"/> is <see langword="null"/>.</exception>
        /// <exception cref="ObjectDisposedException">The instance has already been disposed.</exception>
        void IEthernetDeviceOperation.Start(OSUtilitySocketHandler utilitySocketHandler, string deviceName, IPEndPoint endPoint, Action<bool> onCompleted)
        {
            // Check Arguments
            if (utilitySocketHandler == null) throw new ArgumentNullException("utilitySocketHandler");
            // An empty device name is rejected with the same exception as a null one.
            if (String.IsNullOrEmpty(deviceName)) throw new ArgumentNullException("deviceName");
            if (onCompleted == null) throw new ArgumentNullException("onCompleted");
            // Once disposed, the operation cannot be started again.
            if (m_isDisposed) throw new ObjectDisposedException("EthernetRenameDeviceOperation");

            // Save Parameters
            m_deviceName = deviceName;
            // The callback is stored before the message is sent, so a reply that arrives at once
            // can be reported.
            m_onCompleted = onCompleted;

            // Add temporary entry allowing the CHP to respond from a different network adapter
            // (depending on the network settings of the target device)
            m_ethernetDiscovery?.AddRemoteAddress(NetworkAddress);

            // The handler is hooked up before sending, so an early acknowledgement is not missed.
            m_utilitySocketHandler = utilitySocketHandler;
            m_utilitySocketHandler.MessageReceived += m_utilitySocketHandler_MessageReceived;

            // Send the Message
            m_utilitySocketHandler.SendMessage(new ChangeIPMessage()
                                               {
                                                   Address = NetworkAddress,
                                                   SubnetMask = SubnetMask,
                                               }, endPoint, OnUpdateNetworkAddressTimedOut);

            // Log
            Research.Log.Add(Research.Severity.Information, s_logSource, "Requesting change of IP address for device '{0}' to '{1}' - {2}", m_deviceName, NetworkAddress, endPoint);

            // Update the Step
            Step = UpdateNetworkAddressStep.UpdatingNetworkAddress;
        }

        /// <summary>
        /// Handles received messages from the utility socket.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the event.</param>
        /// <param name="e">The <see cref="OSUtilityMessageReceivedEventArgs"/> instance containing event data.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Not Applicable.")]
        private void m_utilitySocketHandler_MessageReceived(object sender, OSUtilityMessageReceivedEventArgs e)
        {
            // Check whether this is an acknowledge message
            if (Step == UpdateNetworkAddressStep.UpdatingNetworkAddress && !m_isDisposed)
            {
                // Any message received while the step is Updating ends the operation, including a
                // message that is not an acknowledgement.
                AcknowledgementMessage message = e.Message as AcknowledgementMessage;

                // Check the Error Code
                if (message != null)
                {
                    if (message.ErrorCode == OSError.Success)
                    {
                        // The remote address added in Start is not removed here on success.
                        FinishStep(Research.Severity.Information, UpdateNetworkAddressStep.Completed, "Changed IP address for device '{0}' to '{1}'", m_deviceName, NetworkAddress);
                    }
                    else
                    {
                        FinishStep(Research.Severity.Error, UpdateNetworkAddressStep.Error, "Failed to change IP address for device '{0}' - {1}", m_deviceName, message.ErrorCode);
                    }
                }
                else
                {
                    FinishStep(Research.Severity.Error, UpdateNetworkAddressStep.Error, "Failed to change IP address for device '{0}' - Unknown message response", m_deviceName);
                }
            }
        }

        /// <summary>
        /// Called when the operation has timed out.
        /// </summary>
        private void OnUpdateNetworkAddressTimedOut()
        {
            if (!m_isDisposed)
            {
                // The timeout may fire on a different thread, so it is re-posted to the captured
                // dispatcher.
                if (m_dispatcher.CheckAccess())
                {
                    // Ensure that we're still in the same step
                    if (Step == UpdateNetworkAddressStep.UpdatingNetworkAddress)
                    {
                        // A timeout after a reply has already arrived does nothing, because the
                        // step has moved on from Updating.
                        FinishStep(Research.Severity.Warning, UpdateNetworkAddressStep.TimedOut, "Timed out waiting for device IP address change response: {0}", m_deviceName);
                    }
                }
                else
                {
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnUpdateNetworkAddressTimedOut));
                }
            }
        }

        /// <summary>
        /// Finishes the current step of the operation.
        /// </summary>
        /// <param name="severity">A <see cref="Severity"/> representing the severity of the step outcome.</param>
        /// <param name="step">The <see cref="UpdateNetworkAddressStep"/> resulting from the current step.</param>
        /// <param name="description">A required description of the step outcome.</param>
        /// <param name="values">An optional array of values to go with the description.</param>
        private void FinishStep(Research.Severity severity, UpdateNetworkAddressStep step, string description, params object[] values)
        {
            // Log
            Research.Log.Add(severity, s_logSource, description, values);

            // Notify upon completion
            switch (severity)
            {
                // Information reports success, and every other defined severity except Detail
                // reports failure.
                case Research.Severity.Information: m_onCompleted(true); break;
                default:
                    // An undefined severity throws before the callback runs, and Step is left
                    // unchanged.
                    if (!Enum.IsDefined(typeof(Research.Severity), severity))
                        throw new UnexpectedEnumValueException("severity", (int)severity, typeof(Research.Severity));
                    m_onCompleted(false);
                    break;
                // Detail is not a valid outcome, so it throws before the step is updated.
                case Research.Severity.Detail: throw new NotSupportedException();
            }
            
            // Update the Step
            Step = step;
        }

        /// <summary>
        /// Cancels the operation.
        /// </summary>
        void IEthernetDeviceOperation.Cancel()
        {
            // Log
            Research.Log.Add(Research.Severity.Error, s_logSource, "Cancelled IP address change for device '{0}'", m_deviceName);

            // Update the Step
            Step = UpdateNetworkAddressStep.Error;
        }

        #endregion
    }
}
