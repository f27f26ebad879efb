/*
 * Runs a firmware update of one device over the network as a state machine driven by the step
 * stored on the operation. Initialize asks the device for its programming status, and the first
 * message that comes back decides whether device-reported progress is used. After that,
 * DeleteDataSets clears the setup on a background task and then InitiateFirmwareUpdate and
 * SendNextFile stream each queued payload through the code loader. Code-loader events, the
 * caller's connect, reset and component callbacks, a one-shot timeout timer and a half-second
 * status poll then move the step through post-update programming and version validation to
 * Completed or Error, which raise the matching events. Timeouts, deletion results and code-loader
 * errors are posted to a dispatcher, so their step changes run on that thread; Dispose stops the
 * timers, cancels deletion and detaches the handlers.
 */
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.CodePackage.Metadata;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.Communication.Discovery;
using Qualefen.Chp.Communication.OSMessages;
using Qualefen.Chp.FirmwareUpdate.Properties;
using DordaVio;
using DordaVio.CodeLoading;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Qualefen.Chp.FirmwareUpdate
{
    /// <summary>
    /// Drives the firmware update of a remote device by managing communication with code loader, programming reminder
    /// and waiting to determine success.
    /// </summary>
    public class FirmwareUpdater : DispatcherObject, IDisposable
    {
        /// <summary>
        /// Shared state of the whole update: the current step, summary text, payload queue and
        /// progress flags; every handler switches on its Step.
        /// </summary>
        readonly UpdateEthernetFirmwareOperation m_operation;
        /// <summary>
        /// Dispatcher of the thread that builds this instance; deletion results and status-request
        /// failures are posted here, while timer expiry goes to the application dispatcher instead.
        /// </summary>
        readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Set to null by Dispose after its events are detached, so Dispose can run twice without
        /// detaching or disposing again.
        /// </summary>
        ICodeLoader m_codeLoader;
        /// <summary>
        /// One-shot timeout timer; StartTimer disposes any previous one first, so at most one is
        /// held here.
        /// </summary>
        Timer m_timer;
        /// <summary>
        /// Last timeout chosen by StartTimer, reused by ResetTimer to restart the same countdown.
        /// </summary>
        TimeSpan m_timeout;
        /// <summary>
        /// Gates validation and programming-complete handling. SendNextFile sets it up front for
        /// ancillary payloads and devices that are not resettable; otherwise only a main-device
        /// reset in ProcessDeviceReset sets it.
        /// </summary>
        bool m_resetDetected;
        /// <summary>
        /// Asked each time the code needs to know whether the main device is currently reachable,
        /// for example before validating or deciding a timeout.
        /// </summary>
        Func<bool> m_isDeviceConnected;
        /// <summary>
        /// Called with HandleRetrievedVersions as its callback when validation lacks component
        /// data, so the timer restarts once versions arrive.
        /// </summary>
        Action<Action> m_retrieveVersion;
        /// <summary>
        /// Latest ancillary names from the caller; checked with Contains against the payload's
        /// ancillary device before validating.
        /// </summary>
        IEnumerable<string> m_connectedAncillaryDevices;
        /// <summary>
        /// Latest component list from the caller, handed to the payload for version checks in
        /// CompleteValidation.
        /// </summary>
        IEnumerable<IFirmwareUpdateDeviceComponent> m_deviceComponents;
        /// <summary>
        /// Endpoints keyed by ancillary device name, with the main device stored under the
        /// empty-string key.
        /// </summary>
        Dictionary<string, IPEndPoint> m_ipEndPoints;
        /// <summary>
        /// Supplied by the caller in Initialize; Dispose detaches from it but does not dispose it.
        /// </summary>
        OSUtilitySocketHandler m_utilitySocketHandler;
        readonly DeviceInfo m_deviceInfo;
        /// <summary>
        /// While false the message handler drops every message; Initialize and
        /// StartProgressStatusTimer set it, StopProgressStatusTimer clears it.
        /// </summary>
        bool m_expectingProgressMessages;
        /// <summary>
        /// Polls the device for programming status every half second while a transfer or
        /// post-update programming runs.
        /// </summary>
        Timer m_progressStatusTimer;
        /// <summary>
        /// False until the first message after Initialize arrives; until then the handler treats
        /// any message as the answer to the capability check.
        /// </summary>
        bool m_gotSupportsProgressUpdates;
        /// <summary>
        /// Target of status polling; its port is replaced when the device comes back on a new port
        /// after a reset.
        /// </summary>
        IPEndPoint m_progressEndPoint;
        /// <summary>
        /// Set when validation retries run out but payloads flagged to send even after failure
        /// remain; SendNextFile then skips other payloads and allows no retries.
        /// </summary>
        bool m_continuingAfterError;
        /// <summary>
        /// Keeps at most one status request outstanding; cleared by a status response, an
        /// acknowledgement or the failure callback.
        /// </summary>
        bool m_awaitingProgressResponse;
        bool m_isDisposed;
        /// <summary>
        /// Validation failures seen for the current payload; compared against
        /// m_validationRetryTotal in CompleteValidation.
        /// </summary>
        int m_validationRetryCount;
        int m_validationRetryTotal;
        /// <summary>
        /// Source name attached to every log entry written by this class.
        /// </summary>
        const string s_source = "FirmwareUpdater";
        /// <summary>
        /// Cancels the background setup deletion; cancelled by a deletion timeout, a new deletion
        /// attempt or Dispose.
        /// </summary>
        CancellationTokenSource m_deleteDataSetsCancellationTokenSource;
        /// <summary>
        /// Provides the local IP address the code loader is started on.
        /// </summary>
        IDevicePresenceContext m_presenceContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareUpdater"/> class.
        /// </summary>
        /// <param name="deviceInfo">Information about the device to be updated.</param>
        /// <param name="codeLoader">Provides functionality to send a file to a remote device.</param>
        /// <param name="operation">Holds the details of the firmware update operation.</param>
        /// <param name="resetTimeout">Specifies the amount of time before the operation times out.</param>
        /// <param name="isResetable">Specifies whether the device should restart after the update.</param>
        /// <param name="isDeviceConnected">Function check whether the device is connected.</param>
        /// <param name="retrieveVersions">Action that starts retrievel of any versions required for validation</param>
        public FirmwareUpdater(DeviceInfo deviceInfo, ICodeLoader codeLoader, UpdateEthernetFirmwareOperation operation, TimeSpan resetTimeout, bool isResetable, Func<bool> isDeviceConnected, Action<Action> retrieveVersions)

        {
            m_deviceInfo = deviceInfo;
            m_operation = operation;
            m_codeLoader = codeLoader;
            // Verbose is set again in InitiateFirmwareUpdate before the loader starts.
            m_codeLoader.Verbose = true;
            m_resetTimeout = resetTimeout;
            m_isResetableDevice = isResetable;
            m_isDeviceConnected = isDeviceConnected;
            m_retrieveVersion = retrieveVersions;

            // Handlers are attached for the instance's lifetime and detached in Dispose; events
            // that fire before Initialize fall into each handler's BeforeInitialize branch.
            m_codeLoader.Progress += m_codeLoader_Progress;
            m_codeLoader.Complete += m_codeLoader_Complete;
            m_codeLoader.Error += m_codeLoader_Error;
        }

        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the disposing path does work. Both disposed flags are set first, so StartTimer and
        /// OnError stop changing state if a callback runs during teardown.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_isDisposed = true;
                IsDisposed = true;
                StopTimer();
                StopProgressStatusTimer();
                // Cancelling lets a running deletion stop; the source is then disposed and cleared
                // so no later path cancels it again.
                if (m_deleteDataSetsCancellationTokenSource != null)
                {
                    m_deleteDataSetsCancellationTokenSource.Cancel();
                    m_deleteDataSetsCancellationTokenSource.Dispose();
                    m_deleteDataSetsCancellationTokenSource = null;
                }
                if (m_codeLoader != null)
                {
                    m_codeLoader.Progress -= m_codeLoader_Progress;
                    m_codeLoader.Complete -= m_codeLoader_Complete;
                    m_codeLoader.Error -= m_codeLoader_Error;

                    m_codeLoader.Dispose();
                    m_codeLoader = null;
                }
                if (m_operation != null)
                {
                    // The two operation handlers are attached only when the device answered the
                    // capability check with a status response, which is also when this flag was
                    // set, so the flag decides whether to detach them.
                    if (m_operation.SupportsProgressUpdates)
                    {
                        m_operation.DeviceReportedProgressChanged -= m_operation_DeviceReportedProgressChanged;
                        m_operation.IsProgrammingCompleteChanged -= m_operation_IsProgrammingCompleteChanged;
                        m_operation.SupportsProgressUpdates = false;
                    }
                }
                // Detaching stops further messages from reaching this instance; the handler itself
                // belongs to the caller.
                if (m_utilitySocketHandler != null)
                {
                    m_utilitySocketHandler.MessageReceived -= m_utilitySocketHandler_MessageReceived;
                    m_utilitySocketHandler = null;
                }
            }
        }

        /// <summary>
        /// Gets the operation associated with this firmware update task.
        /// </summary>
        public UpdateEthernetFirmwareOperation Operation
        {
            get { return m_operation; }
        }

        /// <summary>
        /// Raised when an error occurs during the update.
        /// </summary>
        public event EventHandler Error;

        /// <summary>
        /// Raised when the firmware has been succesfully updated.
        /// </summary>
        public event EventHandler Completed;

        /// <summary>
        /// Gets whether this instance has been disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Added to the reset timeout when StartTimer falls back for an ancillary payload; a 40
        /// second reset timeout becomes 51 seconds.
        /// </summary>
        static readonly TimeSpan s_ancillaryInstallationTimeout = TimeSpan.FromSeconds(11); //20% of ancillary timout of 55 seconds

        /// <summary>
        /// Initializes the instance with the information necessary to communicate on the network.
        /// </summary>
        /// <param name="utilitySocketHandler">The utility socket handler to be used to send messages to the device.</param>
        /// <param name="iPEndPoints">The port to which utility messages are sent on the device.</param>
        public void Initialize(OSUtilitySocketHandler utilitySocketHandler, Dictionary<string, IPEndPoint> iPEndPoints, IDevicePresenceContext presenceContext)
        {
            // The step is set first, so a disconnect, reset or component change during the
            // capability check aborts through those handlers' first branches.
            m_operation.UpdateStep(UpdateFirmwareStep.CheckingDeviceCapabilities);

            m_ipEndPoints = iPEndPoints;
            m_presenceContext = presenceContext;
            m_utilitySocketHandler = utilitySocketHandler;
            // Subscribing before sending ensures the reply is not missed.
            m_utilitySocketHandler.MessageReceived += m_utilitySocketHandler_MessageReceived;

            // Send message to query program status to see whether the device supports it
            m_expectingProgressMessages = true;
            AddLogEntry(Severity.Trace, "Checking whether device supports program status messages.");
            var programmingStatusRequestMessage = new ProgramStatusRequestMessage();
            // The request goes to the main device's entry under the empty key; the dictionary
            // indexer throws KeyNotFoundException if that entry is absent.
            m_utilitySocketHandler.SendMessage(programmingStatusRequestMessage, iPEndPoints[string.Empty]);
        }

        /// <summary>
        /// Handles a connection being lost with a device on the network.
        /// </summary>
        /// <param name="deviceName">The name of the device that was lost.</param>
        /// <param name="deviceInfo">Information about the device to manage communication with</param>
        /// <param name="devicesOnNetwork">All devices currently on the network.</param>
        public void HandleDeviceDisconnected(string deviceName, ICollection<IDeviceInfo> devicesOnNetwork, DeviceInfo deviceInfo)
        {
            // Whether a lost connection is fatal depends on how far the update has got.
            switch (m_operation.Step)
            {
                // In these steps the device is not expected to drop off, so the update is aborted
                // and the Error event raised.
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    m_operation.UpdateSummary(Resources.Error_FirmwareUpdateDisconnected);
                    Abort(EventArgs.Empty, Severity.Trace, "Unexpected socket disconnection");
                    break;

                // After a transfer the device is expected to restart, so losing it here may be
                // normal and is checked further.
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                case UpdateFirmwareStep.ValidatingFileVersion:
                    // A name equal to s_unknownDeviceName means the device could not be identified
                    // when it dropped.
                    if (deviceName == s_unknownDeviceName)
                    {
                        // On the last payload, an unidentified drop ends the update; both branches
                        // write the same summary and differ only in the log text.
                        if (m_operation.Payload.IsLastPayload)
                        {
                            // Stays null when the package has no metadata name, so only devices
                            // that also report a null metadata name match.
                            string metadataName = null;
                            if (m_operation.CodePackage.Properties.MetadataName != null)
                            {
                                metadataName = m_operation.CodePackage.Properties.MetadataName;
                            }

                            //if the device is found then we did manage to re-connect, otherwise we will not have been able to
                            //re-connect after the update of the utility code
                            if (devicesOnNetwork.OfType<DeviceInfo>().FirstOrDefault(item => item.MetadataName == metadataName && item.SerialNumber == deviceInfo.SerialNumber) != null)
                            {
                                AddLogEntry(Severity.Information, "Potentially recovered from failed update - check correct device discovered");
                                m_operation.UpdateSummary(Resources.Error_FirmwareUpdatePartiallyCompleted);
                            }
                            else
                            {
                                AddLogEntry(Severity.Information, "Possible failure to recover from failed update - check correct device discovered");
                                m_operation.UpdateSummary(Resources.Error_FirmwareUpdatePartiallyCompleted);
                            }
                            // Completed is set with RemoveAndReAddDevice so the caller can drop
                            // the device and look for it again.
                            m_operation.UpdateStep(UpdateFirmwareStep.Completed);
                            // we want to remove the device from service and check if it is still on the network, restart update if needed.
                            m_operation.RemoveAndReAddDevice = true;
                            OnCompleted();
                        }
                        else
                        {
                            // Jumps to the DeletingSetup case, which does nothing, so the update
                            // waits for reconnection.
                            goto case UpdateFirmwareStep.DeletingSetup;
                        }
                    }
                    else
                    {
                        // For a named device, the checks below run only on the last payload;
                        // earlier payloads wait for reconnection.
                        if (!m_operation.Payload.IsLastPayload)
                        {
                            goto case UpdateFirmwareStep.DeletingSetup; // if is not the last payload then the autocoding transition checks should not be used as the payload is not the last one.
                        }
                        var deviceIsAutoCoding = deviceInfo.IsAutoCoding;
                        // A package is AutoCoding when its metadata name contains '@', and its
                        // project is the text after the first '@'. For example, "Base@Line2" gives
                        // project "Line2".
                        var isAutoCoding = m_operation.CodePackage.Properties.MetadataName.Contains("@");
                        var projectName = deviceInfo.ProjectName;
                        var projectToBeInstalled = string.Empty;
                        if (isAutoCoding)
                        {
                            var atLocation = m_operation.CodePackage.Properties.MetadataName.IndexOf('@');
                            projectToBeInstalled = atLocation >= 0 ? m_operation.CodePackage.Properties.MetadataName.Substring(atLocation + 1) : null;
                        }
                        // For a non-AutoCoding package the device's project name is compared with
                        // null, so any project name on the device counts as a project change.
                        var projectToBeInstallToCheck = isAutoCoding ? projectToBeInstalled : null;
                        var changeDetected = false;
                        // A switch between AutoCoding and non-AutoCoding takes priority over the
                        // project comparison.
                        if (deviceIsAutoCoding != isAutoCoding)
                        {
                            if (isAutoCoding)
                            {
                                AddLogEntry(Severity.Information, "Potentially recovered from a change from a non-AutoCoding to an AutoCoding device. The device has been removed and must be re-added.");
                                m_operation.UpdateSummary(Resources.Error_FirmwareUpdateFromNonAutoCodingToAutoCoding);
                            }
                            else
                            {
                                AddLogEntry(Severity.Information, "Potentially recovered from a change from an AutoCoding device to a non-AutoCoding device. The device has been removed and must be re-added.");
                                m_operation.UpdateSummary(Resources.Error_FirmwareUpdateFromAutoCodingToNonAutoCoding);
                            }
                            changeDetected = true;
                        }
                        else if (projectName != projectToBeInstallToCheck)
                        {
                            AddLogEntry(Severity.Information, "Potentially recovered from a change of AutoCoding project. The device has been removed and must be re-added.");
                            m_operation.UpdateSummary(Resources.Error_FirmwareUpdateAutoCodingProjectChanged);
                            changeDetected = true;
                        }
                        // Any detected change ends the update as Completed with the device flagged
                        // for removal and re-adding; otherwise the update waits for reconnection.
                        if (changeDetected)
                        {
                            m_operation.RemoveAndReAddDevice = true;
                            m_operation.UpdateStep(UpdateFirmwareStep.Completed);
                            OnCompleted();
                        }
                        else
                        {
                            goto case UpdateFirmwareStep.DeletingSetup;
                        }
                    }
                    break;

                // In these steps a disconnect is expected or harmless, and the reconnection
                // handlers carry the update on.
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.WaitingForFileRequest:
                case UpdateFirmwareStep.TransferringFile:
                    // update continues on re-connection
                    break;

                default:
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        /// <summary>
        /// Handles a change in the connectivity state of a device, i.e. that its boxes have changed.
        /// </summary>
        /// <param name="port">The port number of the messages from the device.</param>
        /// <param name="hasSetup">A value indicating whether the device has a setup.</param>
        /// <param name="connectedAncillaryDevices">A list of device names of the ancillary devices that are connected.</param>
        /// <param name="components">The components found on the device.</param>
        public void ProcessDeviceReset(int port, bool hasSetup, IEnumerable<string> connectedAncillaryDevices, IEnumerable<IFirmwareUpdateDeviceComponent> components)

        {
            // Lists are stored before any check, so later validation sees the post-reset state
            // even when this reset is ignored.
            m_connectedAncillaryDevices = connectedAncillaryDevices;
            m_deviceComponents = components;

            // Payload AncillaryDevice null or empty means the current payload targets the main
            // device.
            if (m_operation.Payload != null && string.IsNullOrEmpty(m_operation.Payload.AncillaryDevice))
            {
                // Only interested in resets made by the main device
                AddLogEntry(Severity.Trace, "Reset detected");
                // Set before the switch so the validation call below already sees the reset.
                m_resetDetected = true;
                switch (m_operation.Step)
                {
                    case UpdateFirmwareStep.BeforeInitialize:
                    case UpdateFirmwareStep.CheckingDeviceCapabilities:
                    case UpdateFirmwareStep.DeletingSetup:
                    case UpdateFirmwareStep.PreparingFileForSend:
                    case UpdateFirmwareStep.WaitingForFileRequest:
                    case UpdateFirmwareStep.TransferringFile:
                    case UpdateFirmwareStep.Completed:
                    case UpdateFirmwareStep.Error:
                    case UpdateFirmwareStep.TimedOut:
                    case UpdateFirmwareStep.Finalizing:
                        m_operation.UpdateSummary(Resources.Error_FirmwareUpdateDeviceReset);
                        Abort(EventArgs.Empty, Severity.Warning, "Unexpected socket disconnection");
                        break;

                    // The reset is expected here: the timeout is stopped and polling is aimed at
                    // the port the device now uses.
                    case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                        // Device is reset - stop timer and wait for updated firmware to be done.
                        StopTimer();
                        AddLogEntry(Severity.Trace, "Configuring for post update progress");
                        m_progressEndPoint = new IPEndPoint(m_progressEndPoint.Address, port);
                        break;

                    case UpdateFirmwareStep.ValidatingFileVersion:
                        // componentsChanged is false, so a mismatch leads to version retrieval
                        // rather than counting a retry.
                        ValidateUpdatedFirmwareIfBoxHasResetAndReconnected(false);
                        break;

                    default:
                        // All states should be handled
                        throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
                }
            }
            else if (m_operation.Step == UpdateFirmwareStep.DeletingSetup)
            {
                // No setup after the reboot means deletion succeeded, so the transfer starts.
                if (!hasSetup)
                {
                    AddLogEntry(Severity.Trace, "Rebooted and there is now no setup present");
                    InitiateFirmwareUpdate();
                }
                else
                {
                    Abort(new DordaVio.CodeLoading.ErrorEventArgs(Resources.Error_FirmwareUpdateDeletingSetup), 
                        Severity.Trace, "Rebooted and delete all datasets has failed");
                }
            }
        }

        /// <summary>
        /// Handles a change in the component list while the update operation is in progress. 
        /// </summary>
        /// <param name="connectedAncillaryDevices">A list of device names of the ancillary devices that are connected.</param>
        /// <param name="components">The device's components and their properties.</param>
        public void UpdateComponents(IEnumerable<string> connectedAncillaryDevices, IEnumerable<IFirmwareUpdateDeviceComponent> components)

        {
            // Both lists are replaced even when the change then aborts the update.
            AddLogEntry(Severity.Trace, "Components changed");
            m_connectedAncillaryDevices = connectedAncillaryDevices;
            m_deviceComponents = components;

            switch (m_operation.Step)
            {
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    m_operation.UpdateSummary(Resources.Error_FirmwareUpdateComponentsChanged);
                    Abort(EventArgs.Empty, Severity.Warning, "Unexpected component change");
                    break;

                // A component change while waiting for the file request starts the timeout
                // countdown over.
                case UpdateFirmwareStep.WaitingForFileRequest:
                    AddLogEntry(Severity.Trace, "Restarting timer");
                    StartTimer();
                    break;

                case UpdateFirmwareStep.TransferringFile:
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                    // Component change is ok - either ancillary device with AC exclusive ancillary device or update complete
                    break;

                case UpdateFirmwareStep.ValidatingFileVersion:
                    // true is passed as allComponentDataObtained, so a mismatch here counts toward
                    // the retry limit.
                    ValidateUpdatedFirmwareIfBoxHasResetAndReconnected(true);
                    break;

                default:
                    // All states should be handled
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        /// <summary>
        /// Handles a device connecting to the network.
        /// </summary>
        /// <param name="port">The port number of the messages from the device.</param>
        /// <param name="connectedAncillaryDevices">A list of device names of the ancillary devices that are connected.</param>
        public void HandleDeviceConnected(int port, IEnumerable<string> connectedAncillaryDevices)
        {
            // Only the ancillary list is refreshed; components arrive through UpdateComponents or
            // ProcessDeviceReset.
            m_connectedAncillaryDevices = connectedAncillaryDevices;

            switch (m_operation.Step)
            {
                // A reconnection in these steps is reported straight to OnError, with the log
                // entry written here.
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    AddLogEntry(Severity.Trace, "Unexpected reconnection");
                    m_operation.UpdateSummary(Resources.Error_FirmwareUpdateConnected);
                    OnError(EventArgs.Empty);
                    break;

                case UpdateFirmwareStep.WaitingForFileRequest:
                    AddLogEntry(Severity.Trace, "Restarting timer");
                    StartTimer();
                    break;

                // Same handling as a reset in this step: the timeout is stopped and polling is
                // aimed at the new port.
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                    // Ignore - let post update progression continue without timer
                    StopTimer();
                    AddLogEntry(Severity.Trace, "Configuring for post update progress");
                    m_progressEndPoint = new IPEndPoint(m_progressEndPoint.Address, port);
                    break;

                case UpdateFirmwareStep.ValidatingFileVersion:
                    ValidateUpdatedFirmwareIfBoxHasResetAndReconnected(false);
                    break;

                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.TransferringFile:
                    // All fine and will continue
                    break;

                default:
                    // All states should be handled
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        /// <summary>
        /// Callback given to m_retrieveVersion; restarting the timer lets OnTimerElapsed validate
        /// again with full data if the step is still ValidatingFileVersion.
        /// </summary>
        void HandleRetrievedVersions()
        {
            if (m_operation.Step == UpdateFirmwareStep.ValidatingFileVersion)
            {
                StartTimer();
            }
        }

        /// <summary>
        /// Also clears m_expectingProgressMessages, so the message handler ignores everything until
        /// polling starts again.
        /// </summary>
        void StopProgressStatusTimer()
        {
            m_expectingProgressMessages = false;
            if (m_progressStatusTimer != null)
            {
                m_progressStatusTimer.Dispose();
                m_progressStatusTimer = null;
            }
        }

        void StartProgressStatusTimer()
        {
            if (m_progressStatusTimer != null)
            {
                StopProgressStatusTimer();
            }
            // The first poll fires after half a second and then every half second on a thread-pool
            // thread. m_expectingProgressMessages is set after the stop, which had cleared it.
            m_progressStatusTimer = new Timer(RequestProgress, null, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(0.5));
            m_expectingProgressMessages = true;
        }

        /// <summary>
        /// Prefixes the message with the device and either payload details or just the step; any
        /// placeholders in the message are left intact and the values are passed to Log.Add.
        /// </summary>
        void AddLogEntry(Severity severity, string message, params object[] parameterValues)
        {
            // Abort checks for a null message before calling here, because an empty message
            // throws.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            string logEntry;
            if (m_operation.Payload != null)
            {
                logEntry = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (component(s): {2}, file: {3}, state '{4}')", m_deviceInfo.ToString(), message, m_operation.Payload.ComponentNamesString, m_operation.Payload.Target, m_operation.Step);
            }
            else
            {
                // Used before a payload exists; a null m_deviceInfo is logged as "Removed Device".
                logEntry = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (state '{2}')", m_deviceInfo != null ? m_deviceInfo.ToString() : "Removed Device", message, m_operation.Step);
            }

            Log.Add(severity, s_source, logEntry, parameterValues);
        }

        /// <summary>
        /// Entered from the dispatcher after deletion succeeds, or from ProcessDeviceReset when a
        /// reboot shows no setup.
        /// </summary>
        void InitiateFirmwareUpdate()
        {
            // Ends the deletion timeout so it cannot expire during the transfer.
            StopTimer();

            m_operation.UpdateStep(UpdateFirmwareStep.PreparingFileForSend);
            AddLogEntry(Severity.Trace, "Initiating firmware update.");

            m_codeLoader.Verbose = true;
            // The loader must be started before SendNextFile asks it to stream a file.
            m_codeLoader.Start(m_presenceContext.Details.LocalIPAddress, 0);
            SendNextFile();
        }

        /// <summary>
        /// Runs on the polling timer's thread. A poll is skipped while no endpoint is set or an
        /// earlier request is still unanswered.
        /// </summary>
        private void RequestProgress(object state)
        {
            if (m_progressEndPoint != null && !m_awaitingProgressResponse)
            {
                m_awaitingProgressResponse = true;
                // On failure the socket handler calls OnRetrieveProgrammingStatusFailed, which
                // moves itself onto the dispatcher.
                m_utilitySocketHandler.SendMessage(new ProgramStatusRequestMessage(), m_progressEndPoint, OnRetrieveProgrammingStatusFailed);
            }
        }

        /// <summary>
        /// Started from the message handler once the capability check is answered. It deletes the
        /// setup on a worker task, then continues the update on success or resets the device on
        /// failure.
        /// </summary>
        private void DeleteDataSets()
        {
            m_operation.UpdateStep(UpdateFirmwareStep.DeletingSetup);
            AddLogEntry(Severity.Trace, "Attempting to delete setup.");
            IPEndPoint endPoint;
            // Deletion needs the main device's endpoint; without it the update aborts.
            if (m_ipEndPoints.TryGetValue(string.Empty, out endPoint))
            {
                // Any earlier attempt is cancelled so only the newest task's token is live.
                if (m_deleteDataSetsCancellationTokenSource != null)
                {
                    AddLogEntry(Severity.Trace, "Cleaning up previous dataset deletion attempt.");
                    m_deleteDataSetsCancellationTokenSource.Cancel();
                    m_deleteDataSetsCancellationTokenSource.Dispose();
                    m_deleteDataSetsCancellationTokenSource = null;
                }
                m_deleteDataSetsCancellationTokenSource = new CancellationTokenSource();
                var token = m_deleteDataSetsCancellationTokenSource.Token;
                AddLogEntry(Severity.Trace, "Deleting setup from device.");
                // If the 35 second timeout expires while still in DeletingSetup, OnTimerElapsed
                // cancels the token.
                StartTimer(s_deleteDataSetsTimeout);
                Task<bool> deleteNeighbourDataSets = new Task<bool>(() => 
                {
                    using (var status = new DeviceStatus(m_deviceInfo.DeviceName, endPoint, m_isDeviceConnected()))
                    {
                        var deleterator = new DeleteAllDataSetsAsync(new ConnectionInfo(m_deviceInfo.DeviceName, endPoint, m_deviceInfo.IsLittleEndian), false);
                        // Result blocks the worker until deletion finishes and wraps any exception
                        // in an AggregateException, which is why LogExceptions recurses.
                        return deleterator.ExecuteAsync(status, token).Result;
                    }
                }, token);
                // The continuation runs on a thread-pool thread whatever the outcome, so any state
                // change is posted to the dispatcher.
                deleteNeighbourDataSets.ContinueWith((task) =>
                {
                    bool success;
                    // Only a completed task with a true result counts as success; cancelled and
                    // faulted tasks both count as failure.
                    switch (task.Status)
                    {
                        case TaskStatus.Created:
                        case TaskStatus.Running:
                        case TaskStatus.WaitingForActivation:
                        case TaskStatus.WaitingToRun:
                            throw new InvalidOperationException("Async task returned unexpected status");
                        case TaskStatus.RanToCompletion:
                            success = task.Result;
                            break;
                        case TaskStatus.Canceled:
                        case TaskStatus.Faulted:
                            success = false;
                            break;
                        default:
                            throw new UnexpectedEnumValueException("task.Status", (int)task.Status, typeof(TaskStatus));
                    }
                    if (success) // if the async operation was sucessfull
                    {
                        // InitiateFirmwareUpdate runs on the dispatcher thread and stops the
                        // deletion timer itself.
                        m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(InitiateFirmwareUpdate));
                    }
                    else
                    {
                        // The log entry records why deletion failed before recovery starts.
                        if (task.IsCanceled)
                        {
                            AddLogEntry(Severity.Information, "Firmware Update Canceled");
                        }
                        else if (task.Exception != null)
                        {
                            AddLogEntry(Severity.Information, "Firmware Update Error");
                            LogExceptions(task.Exception.InnerExceptions);
                        }
                        else
                        {
                            AddLogEntry(Severity.High, "Unknown fault");
                        }
                        // On failure the timeout is stopped and a reset is sent, so the reboot
                        // reaches ProcessDeviceReset in DeletingSetup, which checks for a
                        // remaining setup.
                        m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(()=> 
                        {
                            StopTimer();
                            AddLogEntry(Severity.Trace, "Failed to delete datasets, attempting to recover.");
                            //lastly simply reboot the device it should come back to an outdated instance
                            //of the utility code which it will be safe to abort as it will still have the old firmware.
                            string deviceName = m_deviceInfo.DeviceName;
                            // Status, sender and token source exist only for this one reset
                            // message and are disposed once it is sent.
                            using (var status = new DeviceStatus(deviceName, endPoint, m_isDeviceConnected()))
                            using (var sender = new OSUdpMessageSender(deviceName, endPoint, m_deviceInfo.IsLittleEndian))
                            using (CancellationTokenSource resetCancellationTokenSource = new CancellationTokenSource())
                            {
                                AddLogEntry(Severity.Debug, "Resetting device '{0}'", deviceName);
                                sender.Send(new OSResetMessage(), resetCancellationTokenSource.Token, status);
                            }
                        }));
                    }
                });
                // The task was created unstarted so the continuation could be attached before it
                // runs.
                deleteNeighbourDataSets.Start();
            }
            else
            {
                Abort(new DordaVio.CodeLoading.ErrorEventArgs(Resources.Error_FirmwareUpdateDeletingSetup), Severity.Warning, 
                    "Unable to determine dataset port to delete datasets.");
            }
        }

        /// <summary>
        /// Logs the contents of an aggregate expcetion.
        /// </summary>
        /// <param name="exceptions"></param>
        void LogExceptions(IEnumerable<Exception> exceptions)
        {
            foreach (Exception exception in exceptions)
            {
                // deal with aggregate expception by recursing
                AggregateException aggregate = exception as AggregateException;
                if (aggregate != null)
                {
                    LogExceptions(aggregate.InnerExceptions);
                }
                else
                {
                    if (exception is SendException)
                    {
                        AddLogEntry(Severity.Warning, exception.Message);
                    }
                    else
                    {
                        AddLogEntry(Severity.High, "Unexpected exception: {0}", exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing after Dispose. Timeout precedence is an explicit value, then a non-zero
        /// operation timeout, then the reset timeout plus s_ancillaryInstallationTimeout for
        /// ancillary payloads.
        /// </summary>
        void StartTimer(TimeSpan? timeout = null)
        {
            if (!m_isDisposed)
            {
                // Stop existing timer
                StopTimer();

                // Start timer with assumption certain user-end times if not set explicity
                if (timeout != null)
                {
                    m_timeout = timeout.Value;
                }
                else if (m_operation.Timeout != TimeSpan.Zero)
                {
                    m_timeout = m_operation.Timeout;
                }
                else
                {
                    // For example, with a zero operation timeout and a 40 second reset timeout, a
                    // main-device payload waits 40 seconds.
                    m_timeout = m_resetTimeout; // initial assumption
                    if (!String.IsNullOrEmpty(m_operation.Payload.AncillaryDevice))
                    {
                        m_timeout += s_ancillaryInstallationTimeout; // if an ancillary device is to be updated then add additional time for reboot with the other components
                    }
                }
                // An infinite period makes the timer fire once; OnTimerElapsed decides what expiry
                // means for the current step.
                m_timer = new Timer(m_timer_Elapsed, null, m_timeout, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Restarts the countdown with the same length, but only while a timer exists; after
        /// StopTimer it does nothing.
        /// </summary>
        void ResetTimer()
        {
            if (m_timer != null)
            {
                m_timer.Change(m_timeout, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Disposes and clears the timer so StartTimer and ResetTimer see that none is running.
        /// </summary>
        void StopTimer()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }
        }

        //Default to 3 retries, but by initialized/overridden at each call to SendNewFile()
        private const int s_defaultValidationRetries = 3;

        /// <summary>
        /// Takes the next payload from the queue, resolves its endpoint and starts streaming it
        /// with the timeout and, when supported, status polling. The retry counters start fresh for
        /// each payload.
        /// </summary>
        void SendNextFile()
        {
            m_validationRetryTotal = s_defaultValidationRetries;
            m_validationRetryCount = 0;
            CodeLoadingPayload nextPayload = null;  
            try
            {
                // An InvalidOperationException from dequeuing is caught below and ends the search;
                // if none was dequeued, nextPayload stays null.
                nextPayload = m_operation.DequeueCodeFile();
                // When update has failed, loop until we find one that will be sent regardless
                if (m_continuingAfterError)
                {
                    // Last attempt failed so no retries
                    m_validationRetryTotal = 0;
                    // After a failure, payloads not flagged to send even if updates fail are
                    // dequeued and skipped.
                    while (!nextPayload.SendEvenIfUpdatesFail)
                    {
                        nextPayload = m_operation.DequeueCodeFile();
                    }
                }
            }
            catch (InvalidOperationException) { }

            if (nextPayload != null)
            {
                var deviceName = !string.IsNullOrEmpty(nextPayload.AncillaryDevice) ? nextPayload.AncillaryDevice : "main device";
                Log.Add(Severity.Debug, s_source, "Transferring {0} update to {1}", nextPayload.CodeFile.DisplayName, deviceName);

                m_operation.UpdateStep(UpdateFirmwareStep.PreparingFileForSend);

                IPEndPoint thisDevice = null;
                UpdateFirmwareStep nextState = UpdateFirmwareStep.WaitingForFileRequest;
                // Without endpoints the step only advances to WaitingForFileRequest and nothing is
                // sent.
                if (m_ipEndPoints != null)
                {
                    IPEndPoint endpoint;
                    // The key is the payload's ancillary name, so a main-device payload finds the
                    // empty-key entry.
                    if (m_ipEndPoints != null && m_ipEndPoints.TryGetValue(nextPayload.AncillaryDevice, out endpoint))
                    {

                        // A positive payload port replaces the endpoint's port; for example, an
                        // endpoint on port 5000 with payload port 6000 gives the same address on
                        // port 6000.
                        if (nextPayload.Port > 0)
                        {
                            // If payload has overiden the device port number then use that
                            thisDevice = new IPEndPoint(endpoint.Address, nextPayload.Port);
                        }
                        else
                        {
                            // Payload has not overiden the port number so use endpoint port number
                            thisDevice = endpoint;
                        }
                        AddLogEntry(Severity.Debug, "Connecting to: " + thisDevice.ToString());
                    }
                    else
                    {
                        AddLogEntry(Severity.Warning, "Device not found: " + nextPayload.AncillaryDevice);
                    }
                    if (thisDevice != null)
                    {
                        // As updating utility, assuming that reset is always expected
                        m_resetDetected = string.IsNullOrEmpty(nextPayload.AncillaryDevice) == false || m_isResetableDevice == false; // previous assumption was automatic depending on the ancillary device value
                        m_operation.UpdateStep(nextState);
                        // The timer is started before the stream, so a device that never requests
                        // the file times out in WaitingForFileRequest.
                        StartTimer();
                        m_codeLoader.SendStream(thisDevice, nextPayload.Source, nextPayload.Target, nextPayload.Section);
                        // Polling targets the same endpoint the file goes to.
                        if (m_operation.SupportsProgressUpdates)
                        {
                            AddLogEntry(Severity.Trace, "Configuring for update progress");
                            m_progressEndPoint = thisDevice;
                            StartProgressStatusTimer();
                        }
                    }
                    else
                    {
                        // With a null message Abort writes no extra log entry; the step is then
                        // set to Error explicitly.
                        Abort(EventArgs.Empty, Severity.Warning, null);
                        nextState = UpdateFirmwareStep.Error;
                        m_operation.UpdateStep(nextState);
                    }
                }
                else
                {
                    m_operation.UpdateStep(nextState);
                }
                
            }
            else
            {
                // An empty queue at this point is reported as a progress error.
                m_operation.UpdateSummary(Resources.Error_FirmwareUpdateProgress);
                Abort(EventArgs.Empty, Severity.Warning, "Queue of code files left to update unexpectedly empty.");
            }
        }

        /// <summary>
        /// Compares the device's components with the current payload and either moves to the next
        /// payload, finishes, retries or requests versions. allComponentDataObtained says whether a
        /// mismatch is final enough to count as a retry.
        /// </summary>
        void CompleteValidation(bool allComponentDataObtained)
        {
            // Stays true when there is no payload, so that case is treated as a match.
            var allFilesMatch = true;
            var errors = new List<string>();

            if (m_operation.Payload != null)
            {
                m_operation.UpdateStep(UpdateFirmwareStep.ValidatingFileVersion);
                // VerifyDeviceComponents appends a message to errors for each mismatch.
                allFilesMatch = m_operation.Payload.VerifyDeviceComponents(m_deviceComponents, m_deviceInfo.ToString(), m_operation.Step.ToString(), errors);
            }

            if (allFilesMatch)
            {
                StopTimer();
                AddLogEntry(Severity.Trace, "Updated file matches file on box");

                m_operation.UpdateStep(UpdateFirmwareStep.Completed);
                // Goes on while flagged payloads remain, or while the queue still has payloads and
                // no earlier failure happened; otherwise the update completes.
                if (m_operation.HasPayloadsToSendEvenIfUpdatesFail || (m_operation.CodeFileQueueLength > 0 && !m_continuingAfterError))
                {
                    SendNextFile();
                }
                else
                {
                    OnCompleted();
                }
            }
            else
            {
                // for ethernet updates we will always have all validate data (for serial updates from bootcode we might not have them
                // a first time a or subsequently a different ones)
                if (allComponentDataObtained)
                {
                    StopTimer();

                    //If retried too many times
                    if (m_validationRetryCount >= m_validationRetryTotal)
                    {
                        m_operation.UpdateSummary(string.Join(Environment.NewLine, errors));
                        // Flagged payloads are still sent after a failure, and the error summary
                        // stays on the operation.
                        if (m_operation.HasPayloadsToSendEvenIfUpdatesFail)
                        {
                            // Continue to update the rest of the files
                            m_continuingAfterError = true;
                            SendNextFile();
                        }
                        else
                        {
                            // No more files to be updated
                            OnError(EventArgs.Empty);
                        }
                    }
                    else //Re-start Validation 
                    {
                        //increment count 
                        m_validationRetryCount++;

                        string summaryMessage = $"File Validation Failed, Retrying {m_validationRetryCount}/{m_validationRetryTotal}";
                        m_operation.UpdateSummary(summaryMessage);

                        // When this timer expires in ValidatingFileVersion, OnTimerElapsed calls
                        // this method again with full data if the devices are connected.
                        StartTimer(m_resetTimeout);
                    }
                    
                }
                else
                { 
                    // in Bootcode updates we'll have to relog on status page, in that case try initiating the action
                    foreach (var error in errors)
                    {
                        AddLogEntry(Severity.Trace, error);
                    }
                    if (m_retrieveVersion != null)
                    {
                        m_retrieveVersion(HandleRetrievedVersions);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the application dispatcher after m_timer_Elapsed. The effect of expiry depends
        /// on the step, and expiry after Dispose is only logged.
        /// </summary>
        void OnTimerElapsed()
        {
            if (IsDisposed == false)
            {
                switch (m_operation.Step)
                {
                    // No countdown is expected to finish in these steps, so expiry is reported as
                    // an error.
                    case UpdateFirmwareStep.BeforeInitialize:
                    case UpdateFirmwareStep.CheckingDeviceCapabilities:
                    case UpdateFirmwareStep.PreparingFileForSend:
                    case UpdateFirmwareStep.TransferringFile:
                    case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                    case UpdateFirmwareStep.Completed:
                    case UpdateFirmwareStep.Error:
                    case UpdateFirmwareStep.TimedOut:
                    case UpdateFirmwareStep.Finalizing:
                        AddLogEntry(Severity.Warning, "Unexpected timeout");
                        m_operation.UpdateSummary(Resources.Error_FirmwareUpdateUnexpectedTimeout);
                        OnError(EventArgs.Empty);
                        break;

                    // Only cancels the deletion; the task continuation then logs the failure and
                    // resets the device.
                    case UpdateFirmwareStep.DeletingSetup:
                        AddLogEntry(Severity.Warning, "Delete datasets took too long, canceling operation");
                        m_deleteDataSetsCancellationTokenSource?.Cancel();
                        break;

                    // The device never asked for the file, so the step becomes TimedOut and the
                    // update aborts.
                    case UpdateFirmwareStep.WaitingForFileRequest:
                        m_operation.UpdateSummary(Resources.Error_FirmwareUpdateWaitingForFileRequestTimeout);
                        m_operation.UpdateStep(UpdateFirmwareStep.TimedOut);
                        Abort(EventArgs.Empty, Severity.Warning, "Timeout waiting for device to request file - make sure firewalls are disabled");
                        break;
                        
                    case UpdateFirmwareStep.ValidatingFileVersion:
                        // Brute force method - just see if enough information to validate update exists
                        var deviceIsConnected = m_isDeviceConnected();
                        // An empty ancillary name needs no ancillary connection, so only the main
                        // device must be back.
                        var ancillaryConnected = string.IsNullOrEmpty(m_operation.Payload.AncillaryDevice) || m_connectedAncillaryDevices.Contains(m_operation.Payload.AncillaryDevice);
                        // When everything is connected, validation runs with full data, so a
                        // mismatch counts toward the retry limit.
                        if (deviceIsConnected && ancillaryConnected)
                        {
                            CompleteValidation(true);
                        }
                        else
                        {
                            if (!deviceIsConnected)
                            {
                                AddLogEntry(Severity.Warning, "Timeout waiting for device to reconnect - file validation not possible");
                            }
                            if (!ancillaryConnected)
                            {
                                AddLogEntry(Severity.Warning, "Timeout waiting for ancillary device to reconnect - file validation not possible");
                            }
                            m_operation.UpdateSummary(Resources.Error_FirmwareUpdateValidatingFileVersionOnReconnectTimeout);
                            m_operation.UpdateStep(UpdateFirmwareStep.TimedOut);
                            OnError(EventArgs.Empty);
                        }
                        break;

                    default:
                        // All states should be handled
                        throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
                }
            }
            else
            {
                AddLogEntry(Severity.Warning, "Timeout after disposal");
            }
        }

        /// <summary>
        /// Polling stops before Completed is raised, so no further status requests go out.
        /// </summary>
        void OnCompleted()
        {
            StopProgressStatusTimer();
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Step and summary are updated only while not disposed, but the Error event is raised in
        /// every case.
        /// </summary>
        void OnError(EventArgs args)
        {
            if (!m_isDisposed)
            {
                // The code-loading ErrorEventArgs (DordaVio.CodeLoading) is matched here, so a code loader
                // or device error puts its text into the summary; other arguments leave the summary as it is.
                ErrorEventArgs errorEventArgs = args as ErrorEventArgs;
                if (errorEventArgs != null)
                {
                    AddLogEntry(Severity.Warning, "Error: {0}", errorEventArgs.Value);
                    m_operation.UpdateSummary(errorEventArgs.Value);
                }
                else
                {
                    AddLogEntry(Severity.Warning, "Error");
                }
                m_operation.UpdateStep(UpdateFirmwareStep.Error);
            }
            Error?.Invoke(this, args);
        }

        /// <summary>
        /// Logs the message only when one is given, since AddLogEntry throws on null, then reports
        /// through OnError.
        /// </summary>
        void Abort(EventArgs args, Severity severity, string message = null, params object[] parameterValues)
        {
            if (message != null)
            {
                AddLogEntry(severity, message, parameterValues);
            }
            OnError(args);
        }

        #region CodeLoader event handlers

        /// <summary>
        /// In steps other than transfer, a loader progress event aborts only when the device is
        /// known not to support progress updates; otherwise it is ignored.
        /// </summary>
        void m_codeLoader_Progress(object sender, ProgressEventArgs e)
        {
            switch (m_operation.Step)
            {
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                case UpdateFirmwareStep.ValidatingFileVersion:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    if (m_gotSupportsProgressUpdates && m_operation.SupportsProgressUpdates == false)
                    {
                        m_operation.UpdateSummary(Resources.Error_FirmwareUpdateProgress);
                        Abort(EventArgs.Empty, Severity.Warning, "Unexpected progress event");
                    }
                    break;

                // For devices without progress support, the first loader progress event marks the
                // transfer as started. Devices with it move through DeviceReportedProgressChanged.
                case UpdateFirmwareStep.WaitingForFileRequest:
                    if (m_gotSupportsProgressUpdates && m_operation.SupportsProgressUpdates == false)
                    {
                        AddLogEntry(Severity.Trace, "File transfer started - stopping timer");
                        StopTimer();
                        m_operation.UpdateStep(UpdateFirmwareStep.TransferringFile);
                        // The ratio is capped at 1; for example, 512 of 1024 bytes gives 0.5.
                        m_operation.UpdateStepProportion(Math.Min(1.0, e.Value / (double)e.Max));
                    }
                    break;

                case UpdateFirmwareStep.TransferringFile:
                    // A transfer larger than the file size is logged in whole KB; for example,
                    // 2100 of 2048 bytes shows as 2 of 2 KB.
                    if (e.Value > e.Max)
                    {
                        AddLogEntry(Severity.Information, "Transferred {0} KB which is greater than file size {1} KB)", e.Value / 1024, e.Max / 1024);
                    }
                    m_operation.UpdateStepProportion(Math.Min(1.0, e.Value / (double)e.Max));
                    break;

                default:
                    // All states should be handled
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        void m_codeLoader_Complete(object sender, CompleteEventArgs e)
        {
            switch (m_operation.Step)
            {
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                case UpdateFirmwareStep.ValidatingFileVersion:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    m_operation.UpdateSummary(Resources.Error_FirmwareUpdateCompleted);
                    OnError(EventArgs.Empty);
                    Abort(EventArgs.Empty, Severity.Warning, "Unexpected complete event ({0})", e.Message);
                    break;

                // A completion is accepted while waiting for the request or during transfer; the
                // next wait depends on whether the device reports progress.
                case UpdateFirmwareStep.WaitingForFileRequest:
                case UpdateFirmwareStep.TransferringFile:
                    StopTimer();
                    if (e.Success)
                    {
                        AddLogEntry(Severity.Trace, "File transfer complete: " + e.Message);
                        if (m_operation.SupportsProgressUpdates)
                        {
                            AddLogEntry(Severity.Trace, "Device supports progress updates: Waiting for programming to signal completion");
                            m_operation.UpdateStep(UpdateFirmwareStep.WaitingForPostUpdateProgramming);
                            // File progress is shown as full while the device's own stage is kept.
                            m_operation.UpdateDeviceReportedProgress(1, m_operation.DeviceReportedStage, false);
                        }
                        else
                        {
                            AddLogEntry(Severity.Trace, "Device does not support progress updates: Starting validation");
                            m_operation.UpdateStep(UpdateFirmwareStep.ValidatingFileVersion);
                            m_operation.UpdateStepProportion(1);
                        }
                        // The countdown covers the post-update wait or validation that was just
                        // entered.
                        StartTimer();
                    }
                    else
                    {
                        // The device's message goes into the summary before the error is reported.
                        AddLogEntry(Severity.Warning, "Error response received: " + e.Message);
                        m_operation.UpdateSummary(e.Message);
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => 
                        {
                            OnError(e);
                        })); // needs to be async to fix deadlock
                    }
                    break;

                default:
                    // All states should be handled
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        /// <summary>
        /// Logs at once but posts OnError to the dispatcher. OnError recognises these arguments and
        /// copies their Value into the summary.
        /// </summary>
        void m_codeLoader_Error(object sender, DordaVio.CodeLoading.ErrorEventArgs e)
        {
            AddLogEntry(Severity.Trace, "Code loader error: " + e.Value);
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => // async to avoid deadlock
            {
                OnError(e);
            }));
        }

        #endregion

        #region Operation event handlers

        /// <summary>
        /// Attached only when the device supports status messages. A device-reported progress
        /// change in an unexpected step aborts the update.
        /// </summary>
        void m_operation_DeviceReportedProgressChanged(object sender, EventArgs e)
        {
            switch (m_operation.Step)
            {
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    m_operation.UpdateSummary(Resources.Error_FirmwareUpdateProgress);
                    Abort(EventArgs.Empty, Severity.Warning, "Unexpected progress change");
                    break;

                // The first device-reported progress while waiting for the request marks the
                // transfer as started.
                case UpdateFirmwareStep.WaitingForFileRequest:
                    // If progress updates then change to transferring file
                    AddLogEntry(Severity.Trace, "File transfer started - stopping timer");
                    StopTimer();
                    m_operation.UpdateStep(UpdateFirmwareStep.TransferringFile);
                    break;

                case UpdateFirmwareStep.TransferringFile:
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                case UpdateFirmwareStep.ValidatingFileVersion:
                    // Reset timer in case stuck function happens later
                    ResetTimer();
                    break;

                default:
                    // All states should be handled
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        /// <summary>
        /// Acts only when the main device is connected, programming is complete and any target
        /// ancillary device is connected.
        /// </summary>
        void m_operation_IsProgrammingCompleteChanged(object sender, EventArgs e)
        {
            if (m_isDeviceConnected() && m_operation.IsProgrammingComplete)
            {
                var ancillaryConnected = string.IsNullOrEmpty(m_operation.Payload.AncillaryDevice) || m_connectedAncillaryDevices.Contains(m_operation.Payload.AncillaryDevice);
                if (ancillaryConnected)
                {
                    // Completion counts only after a reset has been detected or assumed for this
                    // payload.
                    if (m_resetDetected)
                    {
                        switch (m_operation.Step)
                        {
                            // In these steps completion needs no action.
                            case UpdateFirmwareStep.WaitingForFileRequest:
                            case UpdateFirmwareStep.TransferringFile:
                            case UpdateFirmwareStep.ValidatingFileVersion:
                                break;

                            case UpdateFirmwareStep.BeforeInitialize:
                            case UpdateFirmwareStep.CheckingDeviceCapabilities:
                            case UpdateFirmwareStep.DeletingSetup:
                            case UpdateFirmwareStep.PreparingFileForSend:
                            case UpdateFirmwareStep.Completed:
                            case UpdateFirmwareStep.Error:
                            case UpdateFirmwareStep.TimedOut:
                            case UpdateFirmwareStep.Finalizing:
                                m_operation.UpdateSummary(Resources.Error_FirmwareUpdateProgress);
                                Abort(EventArgs.Empty, Severity.Warning, "Unexpected progress completion event");
                                break;

                            // Programming finished: validation starts now and the timer bounds how
                            // long it may take.
                            case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                                AddLogEntry(Severity.Trace, "Progress reported as complete");
                                m_operation.UpdateStep(UpdateFirmwareStep.ValidatingFileVersion);
                                ValidateUpdatedFirmwareIfBoxHasResetAndReconnected(false);
                                StartTimer();
                                break;

                            default:
                                // All states should be handled
                                throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
                        }
                    }
                    else
                    {
                        // Might have lost contact with the device after reset so abort
                        if (m_operation.Step == UpdateFirmwareStep.TransferringFile)
                        {
                            m_operation.UpdateSummary(Resources.Error_FirmwareUpdateProgress);
                            Abort(EventArgs.Empty, Severity.Warning, "Device disconnected during firmware update.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Before the capability check is answered, the first message decides progress support;
        /// afterwards status responses feed progress and acknowledgements may end post-update
        /// programming.
        /// </summary>
        void m_utilitySocketHandler_MessageReceived(object sender, OSUtilityMessageReceivedEventArgs e)
        {
            if (m_expectingProgressMessages)
            {
                var programStatusResponse = e.Message as ProgramStatusResponseMessage;
                if (m_gotSupportsProgressUpdates)
                {
                    if (programStatusResponse != null) // update progress
                    {
                        // A response frees the poll for the next request whether or not it is
                        // used.
                        m_awaitingProgressResponse = false;
                        // During post-update programming, responses from a port other than the
                        // polled one are dropped.
                        if (m_operation.Step == UpdateFirmwareStep.WaitingForPostUpdateProgramming && e.Source.Port != m_progressEndPoint.Port)
                        {
                            // Ignore "idle" message from main device if it is still yet to update
                        }
                        else
                        {
                            // Percent becomes a fraction (45 becomes 0.45) and the Idle state is
                            // passed as the completion flag.
                            m_operation.UpdateDeviceReportedProgress(programStatusResponse.PercentCompleted / 100.0, programStatusResponse.StageString, programStatusResponse.State == ProgrammingState.Idle);
                        }
                    }
                    else
                    {
                        // Other messages matter only during post-update programming.
                        switch (m_operation.Step)
                        {
                            case UpdateFirmwareStep.BeforeInitialize:
                            case UpdateFirmwareStep.CheckingDeviceCapabilities:
                            case UpdateFirmwareStep.DeletingSetup:
                            case UpdateFirmwareStep.PreparingFileForSend:
                            case UpdateFirmwareStep.WaitingForFileRequest:
                            case UpdateFirmwareStep.TransferringFile:
                            case UpdateFirmwareStep.ValidatingFileVersion:
                            case UpdateFirmwareStep.Completed:
                            case UpdateFirmwareStep.Error:
                            case UpdateFirmwareStep.TimedOut:
                            case UpdateFirmwareStep.Finalizing:
                                break;

                            case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                                var ack = e.Message as AcknowledgementMessageWithString;
                                if (ack != null)
                                {
                                    m_awaitingProgressResponse = false;
                                    if (ack.RequestedOperation == UtilityMessageId.ProgramStatusRequest)
                                    {
                                        var error = ack.ErrorCode;
                                        // These two error codes mean there is no programming in
                                        // progress to report, so validation starts.
                                        if (error == OSError.NoDataAvailable || error == OSError.DownloadIncomplete)
                                        {
                                            AddLogEntry(Severity.Trace, "No post update progress to report, validating update.");
                                            m_operation.UpdateStep(UpdateFirmwareStep.ValidatingFileVersion);
                                            ValidateUpdatedFirmwareIfBoxHasResetAndReconnected(false);
                                            StartTimer();
                                        }
                                        else
                                        {
                                            // Any other error code from the status request aborts
                                            // the update.
                                            m_operation.UpdateSummary(Resources.Error_UnexpectedDeviceResponse);
                                            Abort(EventArgs.Empty, Severity.Warning, "Unexpected error returned from device: {0}", ack.ErrorCode);
                                        }
                                    }
                                }
                                break;

                            default:
                                // All states should be handled
                                throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
                        }
                    }
                }
                else
                {
                    // Update support for program status messages
                    if (programStatusResponse != null)
                    {
                        // Any status response counts as support, so the operation's progress and
                        // completion events are attached only in this case.
                        m_operation.DeviceReportedProgressChanged += m_operation_DeviceReportedProgressChanged;
                        m_operation.IsProgrammingCompleteChanged += m_operation_IsProgrammingCompleteChanged;
                        m_operation.SupportsProgressUpdates = true;
                        AddLogEntry(Severity.Trace, "Device supports program status requests.");
                    }
                    else
                    {
                        // Any other message type is taken to mean the device does not support
                        // status requests.
                        m_operation.SupportsProgressUpdates = false;
                        AddLogEntry(Severity.Trace, "Device does not support program status requests.");
                    }
                    // Once set, later messages go through the progress path above.
                    m_gotSupportsProgressUpdates = true;

                    // Deletion starts whichever answer came back.
                    DeleteDataSets();
                }
            }
        }

        /// <summary>
        /// Called by the socket handler when a status request fails, possibly off the dispatcher;
        /// it re-posts itself unless disposed.
        /// </summary>
        void OnRetrieveProgrammingStatusFailed()
        {
            if (m_dispatcher.CheckAccess())
            {
                if (m_expectingProgressMessages)
                {
                    AddLogEntry(Severity.Warning, "Timeout waiting for programming status response.");
                    // After a reset during post-update programming, a missing status answer is
                    // taken as finished programming and validation starts.
                    if (m_resetDetected && m_operation.Step == UpdateFirmwareStep.WaitingForPostUpdateProgramming)
                    {
                        // Post update programming might take longer than 20 seconds so proceed to validation
                        AddLogEntry(Severity.Trace, "No post update progress to report, validating update.");
                        m_operation.UpdateStep(UpdateFirmwareStep.ValidatingFileVersion);
                        ValidateUpdatedFirmwareIfBoxHasResetAndReconnected(false);
                        StartTimer();
                    }
                }
                // Clearing the flag lets the next poll send a new request.
                m_awaitingProgressResponse = false;
            }
            else
            {
                if (!m_isDisposed)
                {
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnRetrieveProgrammingStatusFailed));
                }
            }
        }

        /// <summary>
        /// Validates only when a reset was seen and the main device and any target ancillary device
        /// are connected; otherwise a later event calls it again.
        /// </summary>
        void ValidateUpdatedFirmwareIfBoxHasResetAndReconnected(bool componentsChanged)
        {
            if (m_resetDetected && m_isDeviceConnected())
            {
                var ancillaryConnected = string.IsNullOrEmpty(m_operation.Payload.AncillaryDevice) || m_connectedAncillaryDevices.Contains(m_operation.Payload.AncillaryDevice);
                if (ancillaryConnected)
                {
                    // Reset detected and post update programming signalled completion and device has reconnected (so components should be valid)
                    StopProgressStatusTimer();
                    // Shows device progress at 95% with the validation stage as complete.
                    m_operation.UpdateDeviceReportedProgress(0.95, Resources.UpdateFirmwareStep_ValidatingFileVersion, true);

                    CompleteValidation(componentsChanged);
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs on a thread-pool thread; the log entry is written here, and the step handling is
        /// posted to the application dispatcher.
        /// </summary>
        void m_timer_Elapsed(object unused)
        {
            AddLogEntry(Severity.Warning, "Firmware update operation timed out");
            // Ensure timer elapsed behaviour occurs on UI thread
            Application.Current.Dispatcher.BeginInvoke((Action)OnTimerElapsed);
        }

        /// <summary>
        /// Name given to a device that could not be identified; HandleDeviceDisconnected compares
        /// against it.
        /// </summary>
        private static readonly string s_unknownDeviceName = "<Unknown>";
        /// <summary>
        /// Timeout for setup deletion, passed explicitly to StartTimer.
        /// </summary>
        private static readonly TimeSpan s_deleteDataSetsTimeout = TimeSpan.FromSeconds(35); 
        /// <summary>
        /// Set in the constructor; false makes SendNextFile treat a reset as already seen.
        /// </summary>
        private bool m_isResetableDevice;
        /// <summary>
        /// Base of StartTimer's fallback timeout and the timeout for each validation retry.
        /// </summary>
        private TimeSpan m_resetTimeout;
    }
}
