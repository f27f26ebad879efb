using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;
using System.Windows;
using System.Windows.Threading;
using DordaVio.Toolset.Ethernet.Send;
using DordaVio.Toolset.Ethernet.Send.View;
using DordaVio.Toolset.Ethernet.Send.ViewModels;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// State used when sending dynamic dataset updates.
    /// </summary>
    internal class SendingUpdatesState : DeviceState
    {
        /// <summary>
        /// The proxy that receives call backs from the send manager.
        /// </summary>
        private SendingUpdatesStateProxy m_proxy;

        /// <summary>
        /// The send updates manager wrapper.
        /// </summary>
        private ISendManager m_wrapper;

        /// <summary>
        /// The dynamic data set store.
        /// </summary>
        private IDataSetStore m_dynamicStore;

        /// <summary>
        /// This class's Log.Add source.
        /// </summary>
        private const string s_source = "SendingUpdatesState";

        /// <summary>
        /// The sponsor keeping the remote wrapper alive.
        /// </summary>
        private ClientSponsor m_sponsor = new ClientSponsor();

        /// <summary>
        /// Initializes a new instance of the <see cref="SendingUpdatesState"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="sendProgress">The send progress.</param>
        public SendingUpdatesState(EthernetDevice device, SendProgress sendProgress)
            : base(device)
        {
            // The argument checks come first, so nothing is opened or created for invalid input.
            if (device == null) throw new ArgumentNullException("device");
            if (sendProgress == null) throw new ArgumentNullException("sendProgress");

            // Open dynamic datasets
            if (!UpdateCache.TryRetrieve(device.SetupIdentifier, true, out m_dynamicStore))
                throw new NotSupportedException("The dynamic dataset store must be cached before it can be sent.");

            // Create a proxy class to expose and handle progress of activities
            m_proxy = new SendingUpdatesStateProxy(this, sendProgress, device, Dispatcher);

            // Create an instance of the plugin wrapper
            object[] parameters = new object[] { m_proxy, device, device.IPEndPoints[string.Empty], sendProgress };
            // This uses the device's own metadata key, unlike SendingState, which may pick a
            // different metadata version.
            System.Runtime.Remoting.ObjectHandle wrapperHandle = device.ParentService.MetadataCache.CreateInstance<SendUpdatesManagerWrapper>(device.MetadataKey, parameters);
            // The sponsor keeps the remote wrapper's lease alive until Dispose unregisters it.
            m_wrapper = (SendUpdatesManagerWrapper)wrapperHandle.Unwrap();
            ((IMarshalByRefObject)m_wrapper).GetLifetimeServiceAsILease()?.Register(m_sponsor);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The wrapper is disposed before the proxy, so the send manager is gone before its
            // callback target is disposed. The dynamic store is never disposed here.
            if (disposing)
            {
                // Dispose of the wrapper which will dispose of the send manager
                if (m_wrapper != null)
                {
                    ((IMarshalByRefObject)m_wrapper).GetLifetimeServiceAsILease()?.Unregister(m_sponsor);

                    m_wrapper.Dispose();
                    m_wrapper = null;
                }

                // Dispose of the proxy as it has a reference to us
                if (m_proxy != null)
                {
                    m_proxy.Dispose();
                    m_proxy = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the type of the state.
        /// </summary>
        /// <value>The type of the state.</value>
        public override DeviceStateType StateType
        {
            // Always SendingUpdates.
            get { return DeviceStateType.SendingUpdates; }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Initialize()
        {
            // Sending starts only after construction has finished.
            m_wrapper.Send();
        }

        /// <summary>
        /// Checks if the connection state has changed.
        /// </summary>
        /// <param name="ancillaryName">Name of the ancillary.</param>
        /// <param name="isConnected">if set to <c>true</c> an ancillary is connected; otherwise <c>false</c>.</param>
        protected override void OnConnectionStateChanged(string ancillaryName, bool isConnected)
        {
            // Calls are ignored after Dispose, once the wrapper has been cleared.
            if (m_wrapper != null)
                m_wrapper.OnConnectionStateChanged(ancillaryName, isConnected);
        }

        /// <summary>
        /// The delegating class that will call back.
        /// </summary>
        private class SendingUpdatesStateProxy : MarshalByRefObject, IDisposable, ISendManagerCallback, IMarshalByRefObject, IAllowCancelCallback
        {
            /// <summary>
            /// The parent state.
            /// </summary>
            private SendingUpdatesState m_parent;

            /// <summary>
            /// The device.
            /// </summary>
            private EthernetDevice m_device;

            /// <summary>
            /// The send progress.
            /// </summary>
            private SendProgress m_sendProgress;

            /// <summary>
            /// The dispatcher of the parent.
            /// </summary>
            private Dispatcher m_parentDispatcher;

            /// <summary>
            /// Flag set when disposed.
            /// </summary>
            private bool m_isDisposed;

            /// <summary>
            /// The sponsor keeping the send progress alive.
            /// </summary>
            private ClientSponsor m_sponsor = new ClientSponsor();

            /// <summary>
            /// Initializes a new instance of the <see cref="SendingUpdatesStateProxy"/> class.
            /// </summary>
            /// <param name="parent">The parent.</param>
            /// <param name="sendProgress">The send progress.</param>
            /// <param name="device">The device.</param>
            /// <param name="parentDispatcher">The dispatcher.</param>
            public SendingUpdatesStateProxy(SendingUpdatesState parent, SendProgress sendProgress, EthernetDevice device, Dispatcher parentDispatcher)
            {
                // Parent and send progress may not be null
                m_parent = parent;
                // The progress is sponsored so its lease outlives the remote calls; Dispose
                // releases it.
                m_sendProgress = sendProgress;
                ((ILease)m_sendProgress.GetLifetimeService())?.Register(m_sponsor);
 
                m_device = device;
                m_parentDispatcher = parentDispatcher;
            }

            /// <summary>
            /// Performs application-defined tasks associated with freeing, releasing, or 
            /// resetting unmanaged resources.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Releases unmanaged and - optionally - managed resources.
            /// </summary>
            /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
            private void Dispose(bool disposing)
            {
                // Afterwards, queued OnError and OnCompleted callbacks do nothing and progress
                // updates are dropped.
                if (disposing)
                {
                    // Ditch the send progress
                    if (m_sendProgress != null)
                    {
                        (m_sendProgress.GetLifetimeService() as ILease)?.Unregister(m_sponsor);
                        m_sendProgress = null;
                    }
                    m_isDisposed = true;
                }
            }

            /// <summary>
            /// Called when the user needs to be informed of warning that don't stop the send being performed.
            /// </summary>
            /// <param name="warningMessages">The warning messages.</param>
            /// <param name="continueRequiresOverride">if set to <c>true</c> continue requires override.</param>
            /// <returns><value>true</value> when the send should continue; otherwise <value>false</value> will be returned.</returns>
            bool ISendManagerCallback.OnPromptUserToContinueSending(IEnumerable<string> warningMessages, bool continueRequiresOverride)
            {
                // Unlike in SendingState there is no disposed check, so the dialog can still be
                // shown after teardown.
                bool continueSending = false;
                m_parentDispatcher.InvokeAndWait(new Action(() =>
                    {
                        // Pop up a dialog  for the user to confirm they're okay with the warnings
                        SendWarningsDialogViewModel viewModel = new SendWarningsDialogViewModel(warningMessages, continueRequiresOverride);
                        SendWarningsDialog dialog = new SendWarningsDialog(viewModel);
                        dialog.Owner = Application.Current.MainWindow;
                        dialog.ShowDialog();

                        // Pass back the user's selection
                        continueSending = viewModel.ContinueSending;
                    }));

                return continueSending;
            }

            /// <summary>
            /// Called when an error occurs
            /// </summary>
            /// <param name="errorMessage">The error message.</param>
            void ISendManagerCallback.OnError(string errorMessage)
            {
                // This runs asynchronously, so it checks for disposal again before touching the
                // parent.
                m_parentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        if (!m_isDisposed)
                        {
                            // Update status on the error
                            if (m_sendProgress != null)
                            {
                                m_sendProgress.ResultText = errorMessage;
                                m_sendProgress.Result = false;
                            }

                            // Notify the parent of the error
                            m_parent.OnError(EventArgs.Empty);
                        }
                    }));
            }

            /// <summary>
            /// Called when complete.
            /// </summary>
            void ISendManagerCallback.OnCompleted()
            {
                // A completion that arrives after Dispose is ignored.
                m_parentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        if (!m_isDisposed)
                        {
                            // Set the send progress as a success
                            if (m_sendProgress != null)
                                m_sendProgress.Result = true;

                            // Notify the parent of completion
                            m_parent.OnCompleted(EventArgs.Empty);
                        }
                    }));
            }

            /// <summary>
            /// Called when the pre-send is complete.
            /// </summary>
            /// <param name="setupIdentifier">The setup identifier.</param>
            void ISendManagerCallback.OnPreSendCompleted(Guid setupIdentifier)
            {
                // This is forwarded to the device even after Dispose.
                m_parentDispatcher.InvokeAndWait(new Action(() =>
                    {
                        m_device.OnPreSendComplete(setupIdentifier);
                    }));
            }

            /// <summary>
            /// Called when the send progress changes.
            /// </summary>
            /// <param name="sendPhase">The send phase.</param>
            /// <param name="proportion">The proportion.</param>
            /// <param name="summary">The summary.</param>
            /// <param name="details">The details.</param>
            void ISendManagerCallback.OnProgressChanged(SendPhase sendPhase, Nullable<double> proportion, string summary, string details)
            {
                // Null arguments leave the earlier values in place; the phase is always written.
                m_parentDispatcher.InvokeAndWait(new Action(() =>
                    {
                        // Check the send progress hasn't been terminated
                        if (m_sendProgress != null)
                        {
                            // Send phase always supplied
                            m_sendProgress.SendPhase = sendPhase;

                            // Leave values unchanged if set to null
                            if (proportion != null)
                                m_sendProgress.Proportion = (double)proportion;
                            if (summary != null)
                                m_sendProgress.Summary = summary;
                            if (details != null)
                                m_sendProgress.Details = details;
                        }
                    }));
            }

            /// <summary>
            /// Called when the current device settings need to be backed up.
            /// </summary>
            /// <param name="cancel">Early cancel</param>
            /// <param name="warningMessage">The warning if not enough space.</param>
            /// <returns>
            /// <value>true</value> if there was enough space on the target to make the backup; otherwise <value>false</value>
            /// </returns>
            bool ISendManagerCallback.OnBackupSettings(System.Threading.WaitHandle cancel, out string warningMessage)
            {
                // Ignore as not needed for updates
                warningMessage = null;
                // Always reports that there is enough space, so no backup is ever made for
                // updates.
                return true;
            }

            /// <summary>
            /// Called when the temporary current device backup needs to be removed.
            /// </summary>
            void ISendManagerCallback.OnDeleteSettingsBackup()
            {
                // Ignore as not needed for updates
            }

            /// <summary>
            /// Called when the state of the dynamic datasets from an internal temporary data store to the application store.
            /// </summary>
            void ISendManagerCallback.OnCacheSentDynamicDataSetValues()
            {
                // Ignore as already dynamic in updates
            }

            /// <summary>
            /// Called when the application can cancel a send operation.
            /// </summary>
            void IAllowCancelCallback.OnAllowCancel(bool allowCancel)
            {
                // This is ignored once the progress has been detached.
                m_parentDispatcher.InvokeAndWait(new Action(() =>
                    {
                        // Check the send progress hasn't been terminated
                        if (m_sendProgress != null)
                            m_sendProgress.AllowCancel = allowCancel;
                    }));
            }

            /// <summary>
            /// Called when the process will take a long time and it'd benefit from animation.
            /// </summary>
            /// <param name="longRunning"><value>true</value> when the process is expected to take a long time; otherwise <value>false</value> for a quick process.</param>
            void IAllowCancelCallback.OnLongRunning(bool longRunning)
            {
                // This is ignored once the progress has been detached.
                m_parentDispatcher.InvokeAndWait(new Action(() =>
                    {
                        // Check the send progress hasn't been terminated
                        if (m_sendProgress != null)
                            m_sendProgress.IsLongRunning = longRunning;
                    }));
            }

            /// <summary>
            /// Returns the lifetime service object to control the lifetime policy for this instance.
            /// </summary>
            /// <returns>An <see cref="T:System.Object"/> of type <see cref="T:System.Runtime.Remoting.Lifetime.ILease"/> used to control the lifetime policy for this instance. This is the current lifetime service object for this instance if one exists; otherwise, a new lifetime service object initialized to the value of the <see cref="P:System.Runtime.Remoting.Lifetime.LifetimeServices.LeaseManagerPollTime"/> property.</returns>
            ILease IMarshalByRefObject.GetLifetimeServiceAsILease()
            {
                // Used to register and unregister sponsors with this object's lease.
                return (ILease)GetLifetimeService();
            }
        }
    }
}
