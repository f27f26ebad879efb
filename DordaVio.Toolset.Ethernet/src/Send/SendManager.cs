/*
 * Builds and runs an ordered list of send tasks that push a cached setup's data set stores to a
 * main device and its ancillary devices. The constructor loads the stores from SendCache, maps
 * each target endpoint to connection info, and picks either a legacy metadata send context or a
 * metadata task provider. It then fills m_sendTasks in a fixed order across the PreSend, Send and
 * PostSend phases. Send checks that each monitored device is connected, runs the tasks one at a
 * time while reporting progress through the callback, and then disposes them. Connection and
 * setup-identifier notifications update shared state that running tasks wait on.
 */
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using DordaVio.Diagnostics;
using DordaVio.Toolset;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Send;
using DordaVio.Toolset.SendHooks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Lifetime;
using System.Threading;

namespace DordaVio.Toolset.Ethernet.Send
{
    /// <summary>
    /// Manages sending a device configuration to a device.
    /// </summary>
    internal class SendManager : ISendManager, IDisposable
    {
        #region Private Fields
        /// <summary>
        /// Thread that ran the constructor; Abort aborts this thread, not the thread that calls
        /// Abort.
        /// </summary>
        private readonly Thread m_sendThread;
        private readonly ISendManagerCallback m_callback;
        private readonly IDevice m_device;
        private readonly DeviceKey m_deviceKey;
        /// <summary>
        /// Keyed by ancillary name, with the main device under s_mainDeviceName; these keys also
        /// become the target ancillaries used when generating tasks.
        /// </summary>
        private readonly Dictionary<string, DeviceConnectionInfo> m_endPoints = new Dictionary<string, DeviceConnectionInfo>();
        /// <summary>
        /// Execution order is the order tasks are added in GenerateSendTasks; the list is cleared
        /// once Send finishes, whether or not it succeeded.
        /// </summary>
        private readonly List<ISendTask> m_sendTasks = new List<ISendTask>();
        /// <summary>
        /// Set by OnSetupIdentifierChanged when a new identifier arrives, and waited on by
        /// VerifySetupIdentifier; being auto-reset, each Set releases a single wait.
        /// </summary>
        private readonly AutoResetEvent m_setupIdentifierChangedResetEvent = new AutoResetEvent(false);
        private ModifiableDataSetStore m_store;
        private ModifiableDataSetStore m_dynamicStore;
        private MetadataSendContext m_legacyMetadataSendContext;
        private MetadataSendTaskProvider m_metadataSendTaskProvider;
        /// <summary>
        /// Count of finished tasks, kept as a double so CalculateProgress can add a task's partial
        /// proportion to it directly.
        /// </summary>
        private double m_numberOfTasksExecuted;
        private readonly MetadataDeviceContextParameters m_defaultMetadataDeviceContextParameters;
        private readonly Guid m_targetSetupIdentifier;
        /// <summary>
        /// Starts as the identifier passed to the constructor and is overwritten by every
        /// OnSetupIdentifierChanged notification.
        /// </summary>
        private Guid m_currentSetupIdentifier;
        private CancellationToken m_cancellationToken;
        /// <summary>
        /// Non-null only while Send is running, so connection notifications that arrive outside a
        /// send are dropped.
        /// </summary>
        private DeviceConnectionStatus m_deviceConnectionStatus;
        /// <summary>
        /// Keeps the remoting leases of the callback and the device alive for the whole send; it is
        /// unregistered and nulled in Dispose.
        /// </summary>
        private ISponsor m_sponsor = new ClientSponsor();
        /// <summary>
        /// The first 5% of overall progress is reported at construction, and the remaining 95% is
        /// spread evenly over the send tasks.
        /// </summary>
        private const double s_compilationProportion = 0.05;
        private const double s_completeProportion = 1d;
        private const string s_logSource = "SendManager";
        /// <summary>
        /// How long VerifySetupIdentifier waits for each identifier change before giving up.
        /// </summary>
        private static TimeSpan s_setupIdentifierChangedResetEventTimeout = TimeSpan.FromSeconds(15);
        private static readonly string s_mainDeviceName = string.Empty;
        #endregion

        public SendManager(
            ISendManagerCallback callback,
            IDevice device,
            Guid currentSetupIdentifier,
            Stream currentPcPrivateStream,
            Guid targetSetupIdentifier,
            Stream targetPcPrivateStream,
            KeyValuePair<string, IPEndPoint>[] targetEndPoints,
            IPEndPoint mainDeviceEndPoint,
            IEnumerable<EthernetDeviceContextInfo> ancillaries,
            CancellationToken cancellationToken)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            // Recorded so that Abort can stop the thread that owns this send.
            m_sendThread = Thread.CurrentThread;

            m_callback = callback;
            // The lease can be null when the object is not remoted, hence the null-conditional;
            // the sponsor keeps the remote callback alive through a long send.
            m_callback.GetLifetimeServiceAsILease()?.Register(m_sponsor);
            // Construction counts as the compilation stage, so progress reaches 0.05 before any
            // task has run.
            m_callback.OnProgressChanged(SendPhase.PreSend, s_compilationProportion, null, null);

            m_device = device;
            ((IMarshalByRefObject)m_device).GetLifetimeServiceAsILease()?.Register(m_sponsor);
            m_cancellationToken = cancellationToken;

            m_deviceKey = device.Key;
            m_targetSetupIdentifier = targetSetupIdentifier;
            m_currentSetupIdentifier = currentSetupIdentifier;

            // instantiate a default local metadata device context
            m_defaultMetadataDeviceContextParameters = new MetadataDeviceContextParameters(
                mainDeviceEndPoint,
                m_deviceKey.IsLittleEndian,
                currentSetupIdentifier,
                ancillaries.ToMetadataDeviceContextInfos());

            // the local setup must have its root data set store cached prior to sending
            // as this allows us to retrieve the file paths for each data set, which
            // is needed to compute what needs sending.
            IDataSetStore rootDataSetStore, dynamicDataSetStore;
            // Without the cached root store the changes cannot be computed, so construction fails
            // here, before any task is generated.
            if (!SendCache.TryRetrieve(targetSetupIdentifier, out rootDataSetStore, out dynamicDataSetStore))
            {
                throw new NotSupportedException("The root data set store must be cached before it can be sent.");
            }

            // The dynamic store is optional; m_dynamicStore stays null when the cache holds none,
            // and later steps test for null before adding dynamic tasks.
            m_store = new ModifiableDataSetStore(rootDataSetStore);
            if (dynamicDataSetStore != null)
            {
                m_dynamicStore = new ModifiableDataSetStore(dynamicDataSetStore);
            }

            // ToDictionary throws if two ancillaries share a name.
            var ancillariesDictionary = ancillaries.ToDictionary(a => a.Name, a => a);
            foreach (var ep in targetEndPoints)
            {
                string ancillaryName = ep.Key;
                // An ancillary name that is not found among the ancillaries leaves this false; an
                // empty name takes the main device's endianness.
                bool isLittleEndian = false;
                if (string.IsNullOrEmpty(ancillaryName))
                {
                    isLittleEndian = m_device.IsLittleEndian;
                }
                else
                {
                    EthernetDeviceContextInfo ancillary;
                    if (ancillariesDictionary.TryGetValue(ancillaryName, out ancillary))
                    {
                        isLittleEndian = ancillary.IsLittleEndian;
                    }
                }

                // Add throws on a duplicate key, so each target endpoint name must be unique.
                m_endPoints.Add(ancillaryName, new DeviceConnectionInfo(ancillaryName, ep.Value, isLittleEndian));
            }

            // We don't care about failure here because we'll use the MetadataSendTaskProvider
            // if we don't find a legacy MetadataSendContext.
            TryObtainLegacyMetadataSendContext();

            GenerateSendTasks(device, currentPcPrivateStream, targetPcPrivateStream);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each resource field is nulled after release, so a second call releases nothing more.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_sponsor != null)
                {
                    if (m_callback != null)
                    {
                        m_callback.GetLifetimeServiceAsILease()?.Unregister(m_sponsor);
                    }
                    if (m_device != null)
                    {
                        ((IMarshalByRefObject)m_device).GetLifetimeServiceAsILease()?.Unregister(m_sponsor);
                    }
                    m_sponsor = null;
                }
                if (m_store != null)
                {
                    m_store.Dispose();
                    m_store = null;
                }
                if (m_dynamicStore != null)
                {
                    m_dynamicStore.Dispose();
                    m_dynamicStore = null;
                }
                CleanupLegacyMetadataSendContext();
                DisposeMetadataSendTaskProvider();
            }
        }

        void ISendManager.Send()
        {
            // One monitored entry per target endpoint. The main device's connected state comes
            // from IsConnected, and an ancillary's comes from membership in
            // ConnectedAncillaryDevices.
            var monitoredDevices = new List<MonitoredDevice>();
            foreach (var ep in m_endPoints)
            {
                bool isUnitDevice = string.IsNullOrEmpty(ep.Key);
                string monitoredDeviceName = isUnitDevice ? s_mainDeviceName : ep.Key;
                bool isCurrentlyConnected = isUnitDevice ? m_device.IsConnected : m_device.ConnectedAncillaryDevices.Contains(monitoredDeviceName);
                monitoredDevices.Add(new MonitoredDevice(monitoredDeviceName, ep.Value.Address, isCurrentlyConnected));
            }

            m_deviceConnectionStatus = new DeviceConnectionStatus(monitoredDevices);
            // Throws before any task runs if any target is already disconnected.
            m_deviceConnectionStatus.ThrowIfAnyDisconnected();

            // Passed to DisposeSendTasks so completion-aware tasks learn whether every task
            // finished; it stays false when a task throws or a user declines a warning prompt.
            bool succeeded = false;
            try
            {
                ExecuteTasks();
                succeeded = true;
            }
            finally
            {
                DisposeSendTasks(succeeded);
                DisposeMetadataSendTaskProvider();
                // Cleared before the monitored devices are disposed so that later
                // OnConnectionStateChanged calls no longer reach them.
                m_deviceConnectionStatus = null;
                foreach (MonitoredDevice monitoreDevice in monitoredDevices)
                {
                    monitoreDevice.Dispose();
                }
            }

            // Only reached when ExecuteTasks returned normally; failures propagate to the caller
            // after the finally block has run.
            m_callback.OnProgressChanged(SendPhase.PostSend, null, Properties.Resources.SendSummary_SendSucceeded, null);
            m_callback.OnCompleted();
        }

        void ISendManager.Abort(string errorMessage)
        {
            // Raises ThreadAbortException on the constructing thread, which unwinds a running Send
            // through its finally block, and then reports the failure to the callback.
            m_sendThread.Abort();
            m_callback.OnProgressChanged(SendPhase.PostSend, null, Properties.Resources.SendSummary_SendFailed, errorMessage);
            m_callback.OnError(errorMessage);
        }

        void ISendManager.OnConnectionStateChanged(string ancillaryName, bool isConnected)
        {
            if (m_deviceConnectionStatus != null)
            {
                m_deviceConnectionStatus.SetIsConnected(ancillaryName, isConnected);
            }
        }

        void ISendManager.OnSetupIdentifierChanged(Guid setupIdentifier)
        {
            // Signals only on a real change to a non-empty identifier. For example, with current A
            // a notification of B stores B and sets the event, while a repeated B only stores it
            // again.
            bool signalReset = (m_currentSetupIdentifier != setupIdentifier) && (setupIdentifier != Guid.Empty);
            m_currentSetupIdentifier = setupIdentifier;
            if (signalReset)
            {
                m_setupIdentifierChangedResetEvent.Set();
            }
        }

        #region SendTask delegates
        /// <summary>
        /// This and the next three methods match the SendTask delegate signature, so some of their
        /// parameters go unused.
        /// </summary>
        private void NotifyPreSendCompleted(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            // Sends the target identifier; GenerateSendTasks places this task before the main
            // application is stopped.
            m_callback.OnPreSendCompleted(m_targetSetupIdentifier);
        }

        private void LockSetup(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            m_store.Lock();
        }

        private static void WaitForAllReconnects(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            deviceConnectionStatus.WaitForAllReconnects(cancellationToken);
        }

        private void VerifySetupIdentifier(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            // Each signal re-checks the identifier and waits again. For example, with target T and
            // current A, a change to B at 3 s starts a new 15 s wait, and a change to T ends the
            // loop; a 15 s window with no signal also ends it.
            while ((m_targetSetupIdentifier != m_currentSetupIdentifier) &&
              m_setupIdentifierChangedResetEvent.WaitOne(s_setupIdentifierChangedResetEventTimeout))
            {
            }

            // A still-mismatched identifier after the waits becomes a SendException carrying both
            // identifiers in brace format.
            if (m_targetSetupIdentifier != m_currentSetupIdentifier)
            {
                throw new SendException(
                  Properties.Resources.SendResult_FailedToVerifySetupIdentifier,
                  string.Format(CultureInfo.InvariantCulture, "The setup on the device (Id: {0}) does not match the setup sent (Id: {1})",
                          m_currentSetupIdentifier.ToString("B"), m_targetSetupIdentifier.ToString("B")));
            }
        }
        #endregion

        /// <summary>
        /// Resulting order: setup-send request, settings backup, generated PreSend tasks, data set
        /// deletions, pre-send notice, application stop, generated Send tasks, lock, dynamic then
        /// normal data sets, reset and verify, reconnect wait, dynamic value caching, and generated
        /// PostSend tasks.
        /// </summary>
        private void GenerateSendTasks(IDevice device, Stream currentPcPrivateStream, Stream targetPcPrivateStream)
        {
            var metadataDeviceContext = m_device.MetadataDeviceContext as MetadataDeviceContext;
            // Uses the device's own context parameters when it exposes a MetadataDeviceContext,
            // otherwise the defaults built in the constructor; ExecuteTasks makes the same choice.
            var metadataDeviceContextParameters = metadataDeviceContext != null ? metadataDeviceContext.Parameters : m_defaultMetadataDeviceContextParameters;
            // The current PC-private stream is optional and yields a null store when absent; the
            // target stream is always read.
            var currentPcPrivateDataSetStore = currentPcPrivateStream == null ? null : DataSetStoreOperations.GetPCPrivateDataSetStore(currentPcPrivateStream);
            var parameters = new SendTaskGenerationParameters((IDeviceProperties)m_device, metadataDeviceContext, metadataDeviceContextParameters, m_store, m_dynamicStore, currentPcPrivateDataSetStore, DataSetStoreOperations.GetPCPrivateDataSetStore(targetPcPrivateStream), m_endPoints.Keys.ToArray());
            IList<ISendTask> sendTasksGeneratedSeparatly;

            if (m_legacyMetadataSendContext != null)
            {
                // The legacy context generates tasks for every phase at once; AddSendTasksForPhase
                // later slots them in by phase.
                sendTasksGeneratedSeparatly = m_legacyMetadataSendContext.GenerateSendTasks(parameters).ToList();
            }
            else
            {
                // The provider is kept in a field so that Send and Dispose can dispose it.
                m_metadataSendTaskProvider = MetadataSendTaskProviderFactory.CreateProvider();
                sendTasksGeneratedSeparatly = m_metadataSendTaskProvider.GenerateSendTasks(parameters).ToList();
            }

            var ethernetDevice = device as EthernetDevice;
            // Devices that are not EthernetDevice have no such ancillaries, so the result defaults
            // to false.
            bool foundAncillariesRequiringSetupSendRequest = ethernetDevice?.AncillariesRequiringSetupSendRequest.Any() ?? false;
            if (foundAncillariesRequiringSetupSendRequest)
            {
                m_sendTasks.Add(new SetupSendRequestSendTask(ethernetDevice.AncillariesRequiringSetupSendRequest, m_endPoints.Values));
            }

            // back up the device's application settings prior to sending
            m_sendTasks.Add(new BackupSettingsSendTask(m_callback));

            // Generated PreSend tasks run after the settings backup and before any data set is
            // deleted.
            AddSendTasksForPhase(SendPhase.PreSend, sendTasksGeneratedSeparatly);

            // If we are about to send dynamic data sets to the main device then we should
            // remove all the data sets already present.
            if (m_dynamicStore != null && m_dynamicStore.DataSets.Any() &&
                parameters.TargetAncillaries.Contains(s_mainDeviceName))
            {
                // Only the main device's endpoint is selected, and the task is flagged true,
                // unlike the general deletion below.
                m_sendTasks.Add(new DeleteAllDataSetsSendTask(m_endPoints.Values.Where(i => i.DeviceName == s_mainDeviceName), true));
            }

            // We should always delete all the datasets as certain devices (e.g DIB with some sensors beneath will never overwrite a file that
            // does not exist - therefore ancillaries end up with a stale version of the file.
            m_sendTasks.Add(new DeleteAllDataSetsSendTask(m_endPoints.Values, false));

            // Inform the device we are about to send - this needs to be before the Stopping the main device application (as the send response relies on the target setup id)
            m_sendTasks.Add(new SendTask(NotifyPreSendCompleted, SendPhase.PreSend, Properties.Resources.SendTaskDescription_PreSendComplete));

            // Stop the application on the main device before making changes - except if we
            // know we don't need to for the all the data to be updated.
            if (parameters.TargetAncillaries.Contains(s_mainDeviceName))
            {
                // The port comes from the main device's endpoint, which exists here because
                // TargetAncillaries holds exactly the endpoint keys.
                m_sendTasks.Add(new OSUdpMessageSendTask(
                    SendPhase.Send,
                    Properties.Resources.SendTaskDesciption_StoppingApplication,
                    s_mainDeviceName,
                    (ushort)m_endPoints[s_mainDeviceName].Address.Port,
                    new OSStopRateTasksMessage(),
                    m_device.IsLittleEndian));
            }

            // Generated Send-phase tasks run after the application stop and before the setup is
            // locked.
            AddSendTasksForPhase(SendPhase.Send, sendTasksGeneratedSeparatly);

            // Lock the setup to ensure no-one else may modify it while we're sending
            m_sendTasks.Add(new SendTask(LockSetup, SendPhase.Send, Properties.Resources.SendTaskDesciption_LockSetupPriorToSend));

            // If we're sending dynamic data sets they always need queuing prior to sending normal data sets
            // as dynamic data sets are non-critical, and we don't prompt if they fail.
            var deviceProperties = (IDeviceProperties)device;
            // Dynamic data sets are queued ahead of the main store and flagged true.
            if (m_dynamicStore != null && m_dynamicStore.DataSets.Any())
            {
                m_sendTasks.Add(new DataSetStoreSendTask(
                    SendPhase.Send,
                    Properties.Resources.SendTaskDescription_SendingDynamicDataSets,
                    deviceProperties,
                    m_dynamicStore,
                    m_endPoints,
                    true));
            }

            // The main store is sent with the flag false.
            m_sendTasks.Add(new DataSetStoreSendTask(
                SendPhase.Send,
                Properties.Resources.SendTaskDescription_SendingDataSets,
                deviceProperties,
                m_store,
                m_endPoints,
                false));

            // If the main device needs updating, we need a commit and reset
            if (parameters.TargetAncillaries.Contains(s_mainDeviceName))
            {
                // If we have ancillaries requiring a different connection type for uploads
                // then need to do a slightly different commit and reset.
                if (foundAncillariesRequiringSetupSendRequest)
                {
                    // This variant receives the EthernetDevice and its special ancillaries instead
                    // of the main endpoint address.
                    m_sendTasks.Add(new ResetAncillaryDevicesSendTask(m_callback, ethernetDevice.AncillariesRequiringSetupSendRequest, m_endPoints.Values, ethernetDevice));
                }
                else
                {
                    // The main device's endpoint is looked up under an empty key, and the device
                    // must implement IResettableDevice or this cast throws.
                    m_sendTasks.Add(new ResetDeviceSendTask(m_callback, s_mainDeviceName, m_endPoints[string.Empty].Address, (IResettableDevice)device, m_device.IsLittleEndian));
                }

                // We also need to confirm the device is running the setup we sent.
                m_sendTasks.Add(new SendTask(VerifySetupIdentifier, SendPhase.Send, Properties.Resources.SendTaskDesciption_VerifyingSend));
            }

            // Runs for every send, whether or not the main device was reset.
            m_sendTasks.Add(new SendTask(WaitForAllReconnects, SendPhase.PostSend, Properties.Resources.SendTaskDescription_WaitingForReconnects));

            if (m_dynamicStore != null && m_dynamicStore.DataSets.Any())
            {
                // Added only when the dynamic store holds at least one data set, the same test
                // used before the dynamic send.
                m_sendTasks.Add(new CacheSentDynamicDataSetValuesSendTask(m_callback));
            }

            // Generated PostSend tasks come last, after all reconnects have been awaited.
            AddSendTasksForPhase(SendPhase.PostSend, sendTasksGeneratedSeparatly);
        }

        private void AddSendTasksForPhase(SendPhase sendPhase, IEnumerable<ISendTask> sendTasks)
        {
            // Keeps the generated list's own order within the phase; tasks with any other phase
            // are never added.
            foreach (ISendTask task in sendTasks.Where(task => task.SendPhase == sendPhase))
            {
                m_sendTasks.Add(task);
            }
        }

        private void ExecuteTasks()
        {
            // The context is read again here rather than reused from GenerateSendTasks.
            var metadataDeviceContext = m_device.MetadataDeviceContext as MetadataDeviceContext;
            var metadataDeviceContextParameters = metadataDeviceContext != null ? metadataDeviceContext.Parameters : m_defaultMetadataDeviceContextParameters;
            foreach (ISendTask sendTask in m_sendTasks)
            {
                bool succeeded = false;
                // Checked only between tasks; a task that is already running sees the same token
                // through its Execute arguments.
                m_cancellationToken.ThrowIfCancellationRequested();
                // One token per task, cancelled when the task ends so that late progress callbacks
                // from that task are ignored.
                using (var progressReportingCancellationSource = new CancellationTokenSource())
                {
                    HookupProgressReporting(sendTask, progressReportingCancellationSource.Token);
                    AddLogEntry(Severity.Trace, "Executing task", sendTask);
                    // Reports the task's start as proportion 0; for example, the 4th of 10 tasks
                    // starts at 0.05 + 0.95 × 3/10 = 0.335.
                    m_callback.OnProgressChanged(sendTask.SendPhase, CalculateProgress(0), sendTask.Description, string.Empty);
                    // Non-critical tasks report failure through TryExecute and a warning, while
                    // other tasks fail by throwing, which ends Send.
                    var nonCriticalSendTask = sendTask as INonCriticalSendTask;
                    if (nonCriticalSendTask != null)
                    {
                        string warning;
                        if (nonCriticalSendTask.TryExecute(m_cancellationToken, m_deviceConnectionStatus, metadataDeviceContextParameters, out warning))
                        {
                            succeeded = true;
                        }
                        else
                        {
                            // A single-warning task never requires an override to continue, so
                            // false is passed.
                            OnNonCriticalSendTaskFailed(nonCriticalSendTask, metadataDeviceContextParameters, new List<string> { warning }, false);
                        }
                    }
                    else
                    {
                        var multipleWarningsNonCriticalSendTask = sendTask as IMultipleWarningsNonCriticalSendTask;
                        if (multipleWarningsNonCriticalSendTask != null)
                        {
                            IEnumerable<string> warnings;
                            if (multipleWarningsNonCriticalSendTask.TryExecute(m_cancellationToken, m_deviceConnectionStatus, metadataDeviceContextParameters, out warnings))
                            {
                                succeeded = true;
                            }
                            else
                            {
                                // Whether an override is required comes from the task itself.
                                OnNonCriticalSendTaskFailed(multipleWarningsNonCriticalSendTask, metadataDeviceContextParameters, warnings, multipleWarningsNonCriticalSendTask.ContinueWithWarningsRequiresOverride);
                            }
                        }
                        else
                        {
                            sendTask.Execute(m_cancellationToken, m_deviceConnectionStatus, metadataDeviceContextParameters);
                            succeeded = true;
                        }
                    }
                    if (succeeded)
                    {
                        AddLogEntry(Severity.Trace, "Execution succeeded", sendTask);
                    }

                    // Progress<T> can invoke its handler after the task returns, so cancelling
                    // first keeps a late report from overwriting the completion value below.
                    progressReportingCancellationSource.Cancel();
                    m_callback.OnProgressChanged(sendTask.SendPhase, CalculateProgress(1), sendTask.Description, string.Empty);
                    // Not incremented when a task throws, but the exception ends the loop anyway.
                    ++m_numberOfTasksExecuted;
                }
            }
        }

        /// <summary>
        /// Logs each warning at Error severity and then asks the user; returning normally lets
        /// ExecuteTasks go on to the next task.
        /// </summary>
        private void OnNonCriticalSendTaskFailed(ISendTask sendTask, MetadataDeviceContextParameters parameters, IEnumerable<string> warningMessages, bool continueWithWarningsRequiresOverride)
        {
            // this is a non-critical send task
            // let the user override the result to continue sending
            foreach (string warningMessage in warningMessages)
            {
                AddLogEntry(Severity.Error, warningMessage, sendTask);
            }
            if (m_callback.OnPromptUserToContinueSending(warningMessages, continueWithWarningsRequiresOverride))
            {
                // user chose to override the result
                AddLogEntry(Severity.Trace, "User chose to continue", sendTask);
            }
            else
            {
                // user declined to override the result
                // we need to gracefully unwind the send process
                AddLogEntry(Severity.Trace, "User chose to abort sending", sendTask);
                // Unwinds through Send's finally block, so the tasks are disposed with succeeded
                // false.
                throw new SendException(warningMessages);
            }
        }

        /// <summary>
        /// Tasks that do not implement IReportsProgress only get the start and end reports from
        /// ExecuteTasks.
        /// </summary>
        private void HookupProgressReporting(ISendTask sendTask, CancellationToken token)
        {
            var progressReporter = sendTask as IReportsProgress;
            if (progressReporter != null)
            {
                SendPhase phase = sendTask.SendPhase;
                progressReporter.ProgressProportion = new Progress<double>(proportion =>
                {
                    // The Any check drops reports after DisposeSendTasks has emptied the list,
                    // since CalculateProgress divides by the task count.
                    if (!token.IsCancellationRequested && m_sendTasks.Any())
                    {
                        m_callback.OnProgressChanged(phase, CalculateProgress(proportion), null, null);
                    }
                });
                progressReporter.ProgressDetails = new Progress<string>(details =>
                {
                    if (!token.IsCancellationRequested)
                    {
                        // Details are passed with null progress values, so they change only the
                        // detail text.
                        m_callback.OnProgressChanged(phase, null, null, details);
                    }
                });
            }
        }

        private double CalculateProgress(double proportion)
        {
            // Adds a share of the remaining 0.95 to 0.05. For example, with 10 tasks, 3 done and
            // the current one half done: 0.05 + 0.95 × 3.5/10 = 0.3825, and the last task at
            // proportion 1 gives 1.0.
            return (s_compilationProportion + ((0.95) * (m_numberOfTasksExecuted + proportion) / m_sendTasks.Count));
        }

        private void DisposeSendTasks(bool succeeded)
        {
            AddLogEntry(Severity.Trace, "Cleaning up send tasks");
            foreach (ISendTask sendTask in m_sendTasks)
            {
                // Completion is reported before disposal, so a task can still use its resources
                // when it learns the outcome.
                var sendCompletionNotifee = sendTask as ISendTaskCompletion;
                if (sendCompletionNotifee != null)
                {
                    sendCompletionNotifee.OnSendCompleted(succeeded);
                }
                var disposableSendTask = sendTask as IDisposable;
                if (disposableSendTask != null)
                {
                    disposableSendTask.Dispose();
                }
            }

            // Leaves the manager with no tasks, so a second Send would have nothing to run.
            m_sendTasks.Clear();
            AddLogEntry(Severity.Trace, "Send tasks cleaned up");
        }

        /// <summary>
        /// Called from both Send and Dispose; nulling the field makes the later call do nothing.
        /// </summary>
        private void DisposeMetadataSendTaskProvider()
        {
            if (m_metadataSendTaskProvider != null)
            {
                AddLogEntry(Severity.Trace, "Disposing of MetadataSendTaskProvider");
                m_metadataSendTaskProvider.Dispose();
                m_metadataSendTaskProvider = null;
                AddLogEntry(Severity.Trace, "Disposed of MetadataSendTaskProvider");
            }
        }

        private bool TryObtainLegacyMetadataSendContext()
        {
            // Don't keep attempting once obtained
            if (m_legacyMetadataSendContext == null)
            {
                AddLogEntry(Severity.Info, "Checking for MetadataSendContext");
                try
                {
                    // A null result means the metadata was built for send tasks, so
                    // GenerateSendTasks falls back to the provider.
                    m_legacyMetadataSendContext = MetadataSendContextFactory.TryCreateContext(m_device);
                }
                catch (KeyNotFoundException)
                {
                    AddLogEntry(Severity.Info, "Failed to create legacy metadata send context - no appropriate metadata in cache");
                    // A missing cache entry becomes an InvalidOperationException, which escapes
                    // the constructor.
                    throw new InvalidOperationException("Failed to create legacy metadata send context - no appropriate metadata in cache");
                }
                if (m_legacyMetadataSendContext != null)
                {
                    AddLogEntry(Severity.Info, "Successfully created MetadataSendContext to support legacy metadata");
                }
                else
                {
                    AddLogEntry(Severity.Info, "Detected metadata built for send tasks");
                }
            }
            return m_legacyMetadataSendContext != null;
        }

        private void CleanupLegacyMetadataSendContext()
        {
            if (m_legacyMetadataSendContext != null)
            {
                m_legacyMetadataSendContext.Dispose();
                m_legacyMetadataSendContext = null;
            }
        }

        private void AddLogEntry(Severity severity, string logText)
        {
            // Prefixes every entry with the device key in quotes under the SendManager source.
            Log.Add(severity, s_logSource, "'{0}' {1}", m_deviceKey.ToString(), logText);
        }

        private void AddLogEntry(Severity severity, string logText, ISendTask sendTask)
        {
            // Also records the task's phase and description so that entries can be matched to
            // progress messages.
            Log.Add(severity, s_logSource, "'{0}' {1} (phase '{2}', task '{3}')", m_deviceKey.ToString(), logText, sendTask.SendPhase.ToString(), sendTask.Description);
        }
    }
}
