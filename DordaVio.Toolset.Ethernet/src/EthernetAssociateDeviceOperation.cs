using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Windows.Threading;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using Research = DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// A Ethernet associate device operation.
    /// </summary>
    public sealed class EthernetAssociateDeviceOperation : AssociateDeviceOperation, IEthernetDeviceOperation
    {
        #region Fields

        /// <summary>
        /// Dispose sets this field to null, so the timeout callback checks m_isDisposed before it
        /// touches the dispatcher.
        /// </summary>
        private Dispatcher m_dispatcher; // We must retain our own dispatcher reference as some off-thread callbacks can occur after the operation has been disposed of.
        private OSUtilitySocketHandler m_utilitySocketHandler;
        private bool m_isDisposed;
        private string m_deviceName; // This is only required for additional debugging, so if we ever hit any issues, we at least have a friendly name for the device.

        private Action<bool> m_onCompleted;
        private const string s_logSource = "EthernetAssociateDeviceOperation";

        #endregion

        #region Initialisation

        /// <summary>
        /// Initializes a new instance of the <see cref="EthernetAssociateDeviceOperation"/> class.
        /// </summary>
        /// <param name="deviceName">An <see cref="string"/> representing the name of the device.</param>
        /// <param name="serialNumber">The serial number of the device.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Message may not be handled until much later - do not dispose.")]
        public EthernetAssociateDeviceOperation(string deviceName, int serialNumber)
            : base(deviceName, serialNumber)
        {
            // The dispatcher of the constructing thread is captured, so timeouts are marshalled
            // back to that thread. The object should therefore be built on the thread that owns
            // the step state.
            m_dispatcher = Dispatcher.CurrentDispatcher;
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
        /// <param name="deviceName">The <see cref="string"/> representing the name of the device as seen on the network.</param>
        /// <param name="endPoint">The <see cref="IPEndPoint"/> to associate with the target device.</param>
        /// <param name="onCompleted">A <see cref="Action"/> to call upon operation completion.</param>
        /// <exception cref="ArgumentNullException"><paramref name="utilitySocketHandler"/> is <see langword="null"/>.</exception>
        /// <exception cref="ObjectDisposedException">The instance has already been disposed.</exception>
        void IEthernetDeviceOperation.Start(OSUtilitySocketHandler utilitySocketHandler, string deviceName, IPEndPoint endPoint, Action<bool> onCompleted)
        {
            // Check Arguments
            if (utilitySocketHandler == null) throw new ArgumentNullException("utilitySocketHandler");
            // An empty name counts as missing, so an ArgumentNullException is thrown for it as
            // well.
            if (String.IsNullOrEmpty(deviceName)) throw new ArgumentNullException("deviceName");
            if (onCompleted == null) throw new ArgumentNullException("onCompleted");
            // An operation that has been disposed cannot be restarted; the check comes after the
            // argument checks.
            if (m_isDisposed) throw new ObjectDisposedException(s_logSource);

            // Save Parameters
            m_deviceName = deviceName;
            // The callback and the handler are stored before the message is sent, so a reply that
            // arrives at once is not lost.
            m_onCompleted = onCompleted;
            m_utilitySocketHandler = utilitySocketHandler;
            // Every message the socket handler receives arrives here, not only replies to this
            // request, so the handler filters by step and message type.
            m_utilitySocketHandler.MessageReceived += m_utilitySocketHandler_MessageReceived;

            // Send the Message
            m_utilitySocketHandler.SendMessage(new AssociateMessage()
                                               {
                                                   ChpDeviceName = DeviceName,
                                                   ChpSerialNumber = DeviceSerialNumber,
                                               }, endPoint, OnAssociateTimedOut);

            // Log
            Research.Log.Add(Research.Severity.Information, s_logSource, "Associating '{0}' with '{1}' #{2} - {3}", m_deviceName, DeviceName, DeviceSerialNumber, endPoint);

            // Update the Step
            Step = AssociateDeviceStep.AssociatingDevice;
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
            if (Step == AssociateDeviceStep.AssociatingDevice && !m_isDisposed)
            {
                // Whatever the message, while the step is Associating the step ends: a
                // non-acknowledgement counts as a failure instead of being ignored.
                AcknowledgementMessage message = e.Message as AcknowledgementMessage;

                // Check the Error Code
                if (message != null)
                {
                    if (message.ErrorCode == OSError.Success)
                    {
                        // The Information severity is what makes FinishStep report success to the
                        // caller.
                        FinishStep(Research.Severity.Information, AssociateDeviceStep.Completed, "Associating '{0}' with '{1}' #{2}", m_deviceName, DeviceName, DeviceSerialNumber);
                    }
                    else
                    {
                        FinishStep(Research.Severity.Error, AssociateDeviceStep.Error, "Failed to associate '{0}' with '{1}' #{2} - {3}", m_deviceName, DeviceName, DeviceSerialNumber, message.ErrorCode);
                    }
                }
                else
                {
                    FinishStep(Research.Severity.Error, AssociateDeviceStep.Error, "Failed to associate '{0}' with '{1}' #{2} - Unknown message response", m_deviceName, DeviceName, DeviceSerialNumber);
                }
            }
        }

        /// <summary>
        /// Called when the operation has timed out.
        /// </summary>
        private void OnAssociateTimedOut()
        {
            if (!m_isDisposed)
            {
                // The timeout can fire on another thread, so it re-posts itself to the owning
                // dispatcher and runs the step check there.
                if (m_dispatcher.CheckAccess())
                {
                    // Ensure that we're still in the same step
                    if (Step == AssociateDeviceStep.AssociatingDevice)
                    {
                        // This runs only if no reply has already moved the step on, so success and
                        // timeout cannot both be reported.
                        FinishStep(Research.Severity.Warning, AssociateDeviceStep.TimedOut, "Timed out waiting to associate '{0}' with '{1}' #{2}", m_deviceName, DeviceName, DeviceSerialNumber);
                    }
                }
                else
                {
                    // The posted call checks m_isDisposed again when it runs, so a dispose in
                    // between ends it quietly.
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnAssociateTimedOut));
                }
            }
        }

        /// <summary>
        /// Finishes the current step of the operation.
        /// </summary>
        /// <param name="severity">A <see cref="Severity"/> representing the severity of the step outcome.</param>
        /// <param name="step">The <see cref="AssociateDeviceStep"/> resulting from the current step.</param>
        /// <param name="description">A required description of the step outcome.</param>
        /// <param name="values">An optional array of values to go with the description.</param>
        private void FinishStep(Research.Severity severity, AssociateDeviceStep step, string description, params object[] values)
        {
            // Log
            Research.Log.Add(severity, s_logSource, description, values);

            // Notify upon completion
            switch (severity)
            {
                // Severity maps to the result: Information reports success, while Warning, Error
                // and any other defined value report failure. Detail is rejected.
                case Research.Severity.Information: m_onCompleted(true); break;
                default:
                    // An undefined severity value throws before the callback runs, and Step is
                    // then left unchanged.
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
            Research.Log.Add(Research.Severity.Error, s_logSource, "Cancelled association of '{0}'", m_deviceName);

            // Update the Step
            Step = AssociateDeviceStep.Error;
        }

        #endregion
    }
}
