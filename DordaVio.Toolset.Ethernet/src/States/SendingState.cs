using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Qualefen.Chp.Communication;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.Send;
using DordaVio.Toolset.Ethernet.Send.View;
using DordaVio.Toolset.Ethernet.Send.ViewModels;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// State used when sending settings and/or bootloader.
    /// </summary>
    internal class SendingState : DeviceState
    {
        /// <summary>
        /// The proxy that receives call backs from the send manager.
        /// </summary>
        private SendingStateProxy m_proxy;

        /// <summary>
        /// The data set store being sent.
        /// </summary>
        private IDataSetStore m_store;

        /// <summary>
        /// The send manager wrapper.
        /// </summary>
        private ISendManager m_wrapper;

        /// <summary>
        /// The metadata cache.
        /// </summary>
        private MetadataCache m_metadataCache;

        /// <summary>
        /// The metadata key used to create the send manager.
        /// </summary>
        private MetadataKey m_metadataKey;

        /// <summary>
        /// The device.
        /// </summary>
        private IDevice m_device;

        /// <summary>
        /// The setup identifier currently on the device.
        /// </summary>
        private Guid m_currentSetupIdentifier;

        /// <summary>
        /// The current PC private data set stream.
        /// </summary>
        private Stream m_currentPcPrivateStream;

        /// <summary>
        /// The setup identifier being sent.
        /// </summary>
        private Guid m_targetSetupIdentifier;

        /// <summary>
        /// The target PC private data set stream.
        /// </summary>
        private Stream m_targetPcPrivateStream;

        /// <summary>
        /// The end points to send to.
        /// </summary>
        private KeyValuePair<string, IPEndPoint>[] m_targetEndPoints;

        /// <summary>
        /// The end point of the main device.
        /// </summary>
        private IPEndPoint m_mainDeviceEndPoint;

        /// <summary>
        /// The ancillaries of the device.
        /// </summary>
        private EthernetDeviceContextInfo[] m_ancillaries;

        /// <summary>
        /// The settings backup.
        /// </summary>
        private BackupSettings m_backup;

        /// <summary>
        /// The type of the state.
        /// </summary>
        private readonly DeviceStateType m_stateType;

        /// <summary>
        /// This class's Log.Add source.
        /// </summary>
        private const string s_source = "SendingState";

        /// <summary>
        /// The sponsor keeping the remote wrapper alive.
        /// </summary>
        private ClientSponsor m_sponsor = new ClientSponsor();

        /// <summary>
        /// Initializes a new instance of the <see cref="SendingState"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="sendProgress">The send progress.</param>
        /// <param name="stateType">Type of the state.</param>
        public SendingState(EthernetDevice device, SendProgress sendProgress, DeviceStateType stateType)
            : base(device)
        {
            // Both arguments are checked before any cache or event work, so a failed check leaves
            // no handler attached and no store opened.
            if (device == null) throw new ArgumentNullException("device");
            if (sendProgress == null) throw new ArgumentNullException("sendProgress");
            // Only the two sending state types are accepted because StateType simply returns this
            // stored value.
            if (stateType != DeviceStateType.Sending && stateType != DeviceStateType.SendingToAuxiliaries)
                throw new ArgumentException("The state type must be one of the sending states", "stateType");

            // Store the type
            m_stateType = stateType;

            // Get the root setup identifier from the send progress
            Guid setupIdentifier = sendProgress.SetupToSend;

            // Open settings cache
            if (!SendCache.TryRetrieve(setupIdentifier, Settings.Default.DeleteDataSetsAfterSend, out m_store))
                throw new NotSupportedException("The root data set store must be cached before it can be sent.");

            // Monitor setup identifier changes
            Device.SetupIdentifierChanged += new EventHandler<EventArgs>(Device_SetupIdentifierChanged);

            // Take a copy of the PC private data set cache
            try
            {
                // A failed copy into the PC private cache is only logged; the send still goes
                // ahead, and the target stream opened below may then come back null.
                ParentService.PCPrivateDataSetCache.CopyDataSetIn(setupIdentifier, m_store.DataSets[DataSetStoreOperations.PCPrivateDataSetName]);
            }
            catch (IOException ioE)
            {
                Log.Add(Severity.Warning, s_source,
                    "IOException caching PC-private dataset: " + ioE.GetDetailedDescription());
            }

            // Retrieve an old copy of the PC private data set
            Stream currentPcPrivateStream = null;
            // The previous PC private data set is only used when the device metadata is no newer
            // than the metadata being sent, and never for an empty setup identifier; otherwise it
            // stays null.
            if (device.MetadataKey != null && device.MetadataKey.AssemblyVersion <= sendProgress.MetadataVersion)
            {
                if (device.SetupIdentifier != Guid.Empty)
                    ParentService.PCPrivateDataSetCache.TryOpenDataSetRead(device.SetupIdentifier, out currentPcPrivateStream);
            }

            // Retrieve the new copy of the PC private data set
            Stream targetPcPrivateStream = null;
            // The new PC private stream may stay null if the cache has no entry; the send manager
            // receives it as is.
            ParentService.PCPrivateDataSetCache.TryOpenDataSetRead(setupIdentifier, out targetPcPrivateStream);

            // Workout the target IP end points
            DetermineTargetEndPoints(device, sendProgress);

            // Create a proxy class to expose and handle progress of activities
            m_proxy = new SendingStateProxy(this, sendProgress, device, Dispatcher);

            // Remember these parameters incase we switch firmware versions
            m_device = device;
            // These fields must be set before CreateSendManager, which packs them positionally
            // into the wrapper's constructor arguments.
            m_currentSetupIdentifier = device.SetupIdentifier;
            m_currentPcPrivateStream = currentPcPrivateStream;
            m_targetSetupIdentifier = setupIdentifier;
            m_targetPcPrivateStream = targetPcPrivateStream;

            // Find the version of the metadata which can deal with the datasets we have
            m_metadataCache = device.ParentService.MetadataCache;
            // Starts from the metadata version recorded in the send progress, not the device's own
            // metadata key.
            MetadataKey metadataKey = new MetadataKey(device.Key.MetafileName, sendProgress.MetadataVersion);

            // With automatic updates on, the newest metadata compatible with this key is used
            // instead of the exact version.
            m_metadataKey = (m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadata)
                ? m_metadataCache.GetLatestMetadataKey(metadataKey)
                : metadataKey;

            // Create an instance of the plugin wrapper
            CreateSendManager(sendProgress);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Order matters here: the backup goes first, then the event handler, then the remote
            // wrapper, which also disposes the send manager, then the proxy, and the store last.
            if (disposing)
            {
                // Dispose of any backup
                if (m_backup != null)
                {
                    m_backup.Dispose();
                    m_backup = null;
                }

                // Release anything to do with the device or it's state
                if (Device != null)
                    Device.SetupIdentifierChanged -= Device_SetupIdentifierChanged;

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

                // Dispose of the store
                if (m_store != null)
                {
                    // The store field is cleared even if its Dispose throws, so a repeat Dispose
                    // does not touch it again.
                    try
                    {
                        m_store.Dispose();
                    }
                    finally
                    {
                        m_store = null;
                    }
                }
            }

            // The base dispose runs in every case, after the members above are released.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the type of the state.
        /// </summary>
        /// <value>The type of the state.</value>
        public override DeviceStateType StateType
        {
            // Either SendSettings or SendBootloader, as checked in the constructor.
            get { return m_stateType; }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Initialize()
        {
            // Sending starts here rather than in the constructor, so the state is fully built
            // before any callback can arrive.
            m_wrapper.Send();
        }

        /// <summary>
        /// Checks if the connection state has changed.
        /// </summary>
        /// <param name="ancillaryName">Name of the ancillary.</param>
        /// <param name="isConnected">if set to <c>true</c> an ancillary is connected; otherwise <c>false</c>.</param>
        protected override void OnConnectionStateChanged(string ancillaryName, bool isConnected)
        {
            // Connection changes are forwarded only while the wrapper exists, which means not
            // after Dispose.
            if (m_wrapper != null)
                m_wrapper.OnConnectionStateChanged(ancillaryName, isConnected);
        }

        /// <summary>
        /// Called when the setup identifier changes.
        /// </summary>
        /// <param name="sender">Event source parameter</param>
        /// <param name="e">Event arguments (never null but not used by this function)</param>
        void Device_SetupIdentifierChanged(object sender, EventArgs e)
        {
            // Passes the device's current identifier, not anything from the event arguments.
            if (m_wrapper != null)
                m_wrapper.OnSetupIdentifierChanged(Device.SetupIdentifier);
        }

        /// <summary>
        /// Aborts with the specified error message.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        internal void Abort(string errorMessage)
        {
            // Does nothing once disposed, because the wrapper is then null.
            if (m_wrapper != null)
                m_wrapper.Abort(errorMessage);
        }

        /// <summary>
        /// Creates the send manager.
        /// </summary>
        /// <param name="sendProgress">The send progress.</param>
        private void CreateSendManager(SendProgress sendProgress)
        {
            // The order of this array must match the SendManagerWrapper constructor parameters,
            // since it is matched by position through CreateInstance.
            object[] parameters = new object[] { m_proxy, m_device, m_currentSetupIdentifier, m_currentPcPrivateStream, m_targetSetupIdentifier, m_targetPcPrivateStream, m_targetEndPoints, m_mainDeviceEndPoint, m_ancillaries, sendProgress };
            // The wrapper is created through the metadata cache for the chosen metadata key, and
            // is returned as a remoting handle.
            System.Runtime.Remoting.ObjectHandle wrapperHandle = m_metadataCache.CreateInstance<SendManagerWrapper>(m_metadataKey, parameters);
            // Registering the sponsor keeps the remote lease alive for as long as the state
            // exists; Dispose unregisters it. A local object (the metadata cache run without
            // separate AppDomains) has no lease, so there is none to keep.
            m_wrapper = (SendManagerWrapper)wrapperHandle.Unwrap();
            ((IMarshalByRefObject)m_wrapper).GetLifetimeServiceAsILease()?.Register(m_sponsor);
        }

        /// <summary>
        /// Determines the target end points (which may be subset of all end points).
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="sendProgress">The send progress.</param>
        private void DetermineTargetEndPoints(EthernetDevice device, SendProgress sendProgress)
        {
            // Workout the IP end points of the devices to send settings to
            Dictionary<string, IPEndPoint> endPoints = null;
            // A null TargetAuxiliaries list means every end point, primary included; an empty
            // list, with no empty string in it, selects none.
            if (sendProgress.TargetAuxiliaries == null)
            {
                // Send to all
                endPoints = new Dictionary<string, IPEndPoint>(device.IPEndPoints);
            }
            else
            {
                // Send to a subset of end points
                endPoints = new Dictionary<string, IPEndPoint>();

                // Include name that were in the send progress list
                foreach (KeyValuePair<string, IPEndPoint> kvp in device.IPEndPoints.Where(kvp => sendProgress.TargetAuxiliaries.Contains(kvp.Key)))
                    endPoints.Add(kvp.Key, kvp.Value);

                // Add possibly multiple ancillaries that were part of the primary "" special case
                if (sendProgress.TargetAuxiliaries.Contains(string.Empty))
                {
                    // The empty-string entry also brings in connected ancillaries that are not
                    // auxiliaries; the ContainsKey check avoids a duplicate-key exception when one
                    // was already named.
                    foreach (KeyValuePair<string, IPEndPoint> kvp in device.IPEndPoints.Where(kvp => device.ConnectedAncillaryDevices.Contains(kvp.Key) && !device.ConnectedAuxiliaryDevices.Contains(kvp.Key)))
                    {
                        if(!endPoints.ContainsKey(kvp.Key))
                            endPoints.Add(kvp.Key, kvp.Value);
                    }
                }
            }

            // Save off results
            m_targetEndPoints = endPoints.ToArray();
            // This throws KeyNotFoundException if the device has no primary end point under the
            // empty-string key.
            m_mainDeviceEndPoint = device.IPEndPoints[string.Empty];
            m_ancillaries = device.DevicePresenceContext.Details.Ancillaries.Values.ToArray(); // cannot use ToDictionary as the keys may not be unique
        }

        /// <summary>
        /// Backups the settings.
        /// </summary>
        /// <param name="cancel">Cancel to exit early</param>
        /// <param name="warningMessage">When this function returns false and <paramref name="warningMessage"/>
        /// is non-null, the warning message should be displayed to the user.</param>
        /// <returns>True if there was sufficient space on the device to backup the settings, otherwise false.</returns>
        private bool BackupSettings(WaitHandle cancel, out string warningMessage)
        {
            // Create the backup object
            if (m_backup != null)
            {
                // Any earlier backup is disposed before a new one replaces it, so only one is ever
                // held.
                m_backup.Dispose();
                m_backup = null;
            }
            m_backup = new BackupSettings(m_proxy, m_device);

            // Attempt to backup
            return m_backup.Backup(cancel, out warningMessage);
        }

        /// <summary>
        /// Deletes settings backup.
        /// </summary>
        /// <remarks>Doesn't return an error as it will attempted at application start up again if we leave one.</remarks>
        private void DeleteSettingsBackup()
        {
            // Does nothing if no backup was made; the backup reference is always released after
            // DeleteBackup.
            if (m_backup != null)
            {
                m_backup.DeleteBackup();
                m_backup.Dispose();
                m_backup = null;
            }
        }

        /// <summary>
        /// The delegating class that will call back.
        /// </summary>
        private class SendingStateProxy : MarshalByRefObject, IDisposable, ISendManagerCallback, IMarshalByRefObject, IAllowCancelCallback
        {
            /// <summary>
            /// The parent state.
            /// </summary>
            private SendingState m_parent;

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
            /// Initializes a new instance of the <see cref="SendingStateProxy"/> class.
            /// </summary>
            /// <param name="parent">The parent.</param>
            /// <param name="sendProgress">The send progress.</param>
            /// <param name="device">The device.</param>
            /// <param name="parentDispatcher">The dispatcher.</param>
            public SendingStateProxy(SendingState parent, SendProgress sendProgress, EthernetDevice device, Dispatcher parentDispatcher)
            {
                // Parent and send progress may not be null
                m_parent = parent;
                // The progress object is sponsored so its remote lease does not expire while the
                // send manager reports to it; Dispose unregisters the sponsor.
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
                // Clearing the progress and setting the disposed flag make callbacks that are
                // already queued do nothing.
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
                // Stays false if the proxy has been disposed, so a late prompt stops the send.
                bool continueSending = false;
                // A synchronous Invoke is used because the caller waits for the user's choice;
                // ShowDialog blocks until the dialog closes.
                m_parentDispatcher.InvokeAndWait(new Action(() =>
                    {
                        if (!m_isDisposed)
                        {
                            // Pop up a dialog  for the user to confirm they're okay with the warnings
                            SendWarningsDialogViewModel viewModel = new SendWarningsDialogViewModel(warningMessages, continueRequiresOverride);
                            SendWarningsDialog dialog = new SendWarningsDialog(viewModel);
                            dialog.Owner = Application.Current.MainWindow;
                            dialog.ShowDialog();

                            // Pass back the user's selection
                            continueSending = viewModel.ContinueSending;
                        }
                    }));

                return continueSending;
            }

            /// <summary>
            /// Called when an error occurs
            /// </summary>
            /// <param name="errorMessage">The error message.</param>
            void ISendManagerCallback.OnError(string errorMessage)
            {
                // BeginInvoke is used, so the error is handled asynchronously; by the time it runs
                // the proxy may be disposed, which is why it checks again.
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
                // This is asynchronous like OnError; the disposed check stops a completion that
                // arrives after teardown from reaching the parent.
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
                // This runs even after Dispose, because there is no disposed check and the device
                // reference is kept.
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
                // A null progress means the proxy was disposed; in that case updates are dropped
                // silently.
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
            /// <param name="warningMessage">The warning message.</param>
            /// <returns>
            /// <value>true</value> if there was enough space on the target to make the backup; otherwise <value>false</value>
            /// </returns>
            bool ISendManagerCallback.OnBackupSettings(WaitHandle cancel, out string warningMessage)
            {
                // The local variable stands in for the out parameter, since an out parameter
                // cannot be assigned from inside the lambda.
                bool success = false;
                string localWarningMessage = null;
                m_parentDispatcher.InvokeAndWait(new Action(() =>
                    {
                        success = m_parent.BackupSettings(cancel, out localWarningMessage);
                    }));
                warningMessage = localWarningMessage;
                return success;
            }

            /// <summary>
            /// Called when the temporary current device backup needs to be removed.
            /// </summary>
            void ISendManagerCallback.OnDeleteSettingsBackup()
            {
                // Deleting the backup also releases it; if no backup exists this does nothing.
                m_parentDispatcher.InvokeAndWait(new Action(() =>
                    {
                        m_parent.DeleteSettingsBackup();
                    }));
            }

            /// <summary>
            /// Called when the state of the dynamic datasets from an internal temporary data store to the application store.
            /// </summary>
            void ISendManagerCallback.OnCacheSentDynamicDataSetValues()
            {
                // The event is raised on the dispatcher thread, and only while the progress is
                // still attached.
                m_parentDispatcher.InvokeAndWait(new Action(() =>
                    {
                        // Check the send progress hasn't been terminated
                        if (m_sendProgress != null)
                            m_sendProgress.RaiseCacheSentDynamicDataSetValues();
                    }));
            }

            /// <summary>
            /// Called when the application can cancel a send operation.
            /// </summary>
            void IAllowCancelCallback.OnAllowCancel(bool allowCancel)
            {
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
                // Exposes the remoting lease so owners can register or unregister sponsors through
                // the interface.
                return (ILease)GetLifetimeService();
            }
        }
    }
}
