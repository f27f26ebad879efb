/*
 * Drives a firmware update of a peripheral device over ethernet by combining a code loader, a
 * one-shot timeout timer and the current step held on the shared operation object. The constructor
 * starts the loader and sends the first queued code file. Loader progress and completion events
 * then move the operation from waiting for the device's file request, through the transfer, to
 * checking component versions once the device has reset and reconnected. The owner must pass
 * connection, disconnection and component changes to the three public handlers, which refresh the
 * cached device data and react according to the current step. Timer expiry and loader errors are
 * queued back to the dispatcher of the constructing thread, and each end state is reported by
 * setting the final step and invoking the completion callback.
 */
namespace Qualefen.Chp.FirmwareUpdate
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Net;
    using System.Threading;
    using System.Windows.Threading;
    using DordaVio;
    using DordaVio.CodeLoading;
    using DordaVio.Diagnostics;
    using JetBrains.Annotations;
    using Qualefen.Chp.Communication;
    using Qualefen.Chp.Communication.Connectivity;
    using Qualefen.Chp.FirmwareUpdate.Properties;

    /// <summary>
    /// Applies updates to a peripheral device via an ethernet connection.
    /// </summary>
    public class AuxiliaryEthernetDeviceFirmwareUpdater : IDisposable
    {
        #region Consts

        /// <summary>
        /// Source name attached to every entry written by AddLogEntry.
        /// </summary>
        private const string s_source = "AuxiliaryEthernetDeviceFirmwareUpdater";

        #endregion

        #region Static fields

        /// <summary>
        /// Fallback timeout used by StartTimer whenever the operation's own Timeout is zero.
        /// </summary>
        private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(40);

        #endregion

        #region Instance fields

        /// <summary>
        /// Latest component list reported by the owner; it stays null until one of the three public
        /// handlers has been called, and ValidateUpdatedFirmware checks the new firmware against
        /// it.
        /// </summary>
        private IEnumerable<IFirmwareUpdateDeviceComponent> m_deviceComponents;
        private readonly IPEndPoint m_endPoint;
        private readonly Dispatcher m_dispatcher;

        /// <summary>
        /// Replaced on every handler call, so log entries and validation use the most recently
        /// reported device description.
        /// </summary>
        private AuxiliaryDeviceInfo m_deviceInfo;
        private CodeLoader m_codeLoader;
        private Action m_onComplete;
        private UpdateEthernetFirmwareOperation m_operation;
        /// <summary>
        /// One-shot timer guarding whichever step is waiting on the device; at most one exists at a
        /// time because StartTimer disposes the previous one first.
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// Set by Dispose so that dispatcher work queued earlier by timer or loader callbacks does
        /// nothing once the updater has been disposed.
        /// </summary>
        private bool m_isDisposed;
        /// <summary>
        /// Queried on reconnection, on component changes and on timeout to decide whether
        /// validation can run now.
        /// </summary>
        private Func<bool> m_isDeviceConnected;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="operation">Firmware update operation.</param>
        /// <param name="endPoint">End point of the logger.</param>
        /// <param name="localIpAddress">End point of the local end of the connection.</param>
        /// <param name="onComplete">Callback invoked when the update has completed.</param>
        /// <param name="isLittleEndian">True if the device connection is little endian.</param>
        /// <param name="deviceInfo">Peripheral device information.</param>
        /// <param name="isDeviceConnected">Predicate returns true if the device is currently connected.</param>
        /// <remarks>
        /// The code is loaded and the device waits to request the file transfer.
        /// After the transfer the device resets and, once it has reconnected,
        /// the versions of its components are verified.
        /// </remarks>
        public AuxiliaryEthernetDeviceFirmwareUpdater(UpdateEthernetFirmwareOperation operation, IPEndPoint endPoint, IPAddress localIpAddress, Action onComplete, bool isLittleEndian, AuxiliaryDeviceInfo deviceInfo, Func<bool> isDeviceConnected)
        {
            // Captured here so that timer and loader callbacks, which may arrive on other threads,
            // can queue their handling back onto the thread that built the updater.
            m_dispatcher = Dispatcher.CurrentDispatcher;
            m_endPoint = endPoint;
            m_codeLoader = new CodeLoader(isLittleEndian) { Verbose = true };
            m_operation = operation;
            m_onComplete = onComplete;
            m_deviceInfo = deviceInfo;
            m_isDeviceConnected = isDeviceConnected;

            // Handlers are attached before BeginUpdate, so events raised once the loader starts
            // and the first stream is offered are received; Dispose detaches the same three.
            m_codeLoader.Progress += m_codeLoader_Progress;
            m_codeLoader.Complete += m_codeLoader_Complete;
            m_codeLoader.Error += m_codeLoader_Error;
            // The update begins immediately, so constructing the updater is enough to start
            // sending the first queued code file.
            BeginUpdate(localIpAddress);
        }

        #endregion

        #region Static properties

        #endregion

        #region Properties

        /// <summary>
        /// The operation.
        /// </summary>
        public UpdateEthernetFirmwareOperation Operation
        {
            get
            {
                return m_operation;
            }
        }

        #endregion

        #region Static methods

        #endregion

        #region Methods

        #region Public methods

        /// <summary>
        /// Called when the current device is no longer in use.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Only managed cleanup happens here; a second call finds the timer and loader references
        /// already cleared and skips them.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopping the timer first means no new expiry is scheduled once disposal starts;
                // a callback already in flight is caught later by the disposed flag.
                StopTimer();

                if (m_codeLoader != null)
                {
                    m_codeLoader.Progress -= m_codeLoader_Progress;
                    m_codeLoader.Complete -= m_codeLoader_Complete;
                    m_codeLoader.Error -= m_codeLoader_Error;
                    m_codeLoader.Dispose();
                    m_codeLoader = null;
                }

                m_isDisposed = true;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Inform the update operation that the device has disconnected.
        /// </summary>
        /// <remarks>
        /// For some firmware devices, for example a Bluebox or its wireless
        /// communications chip, the firmware load requires the device to
        /// reset. Disconnection is an unavoidable consequence and everything
        /// is okay if the device automatically re-establishes the
        /// communications link after it restarts.
        /// </remarks>
        public void HandleDeviceDisconnected(AuxiliaryDeviceInfo deviceInfo, IEnumerable<IFirmwareUpdateDeviceComponent> components)
        {
            // The cached device data is refreshed before the step is examined, so it is updated
            // even when this call ends the update with an error.
            m_deviceComponents = components;
            m_deviceInfo = deviceInfo;
            switch (m_operation.Step)
            {
                // In these steps the updater is either not yet waiting on the device or already
                // finished, so a disconnection cannot be a planned reset and is reported as a
                // failure.
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    {
                        AddLogEntry(Severity.Info, "Unexpected socket disconnection");
                        m_operation.UpdateSummary(Resources.Error_FirmwareUpdateDisconnected);
                        FinishUpdate(UpdateFirmwareStep.Error);
                    }
                    break;
                // This class never sets these steps itself, so reaching them here means the
                // operation is in a state this updater does not handle.
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                    throw new NotSupportedException();
                case UpdateFirmwareStep.WaitingForFileRequest:
                case UpdateFirmwareStep.TransferringFile:
                case UpdateFirmwareStep.ValidatingFileVersion:
                    // This is to be expected as the device reboots as part of starting up with
                    // the new firmware.
                    // The Boxy socket will automatically reconnect when the device restarts.
                    break;
                // Any value outside the listed steps raises UnexpectedEnumValueException carrying
                // the numeric step.
                default:
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        /// <summary>
        /// Inform the update operation that the device connection has been established.
        /// </summary>
        /// <remarks>
        /// For some firmware devices, for example a Bluebox or its wireless
        /// communications chip, the firmware load requires the device to
        /// reset. Disconnection is an unavoidable consequence and everything
        /// is okay if the device automatically re-establishes the
        /// communications link after it restarts.
        /// </remarks>
        public void HandleDeviceConnected(AuxiliaryDeviceInfo deviceInfo, IEnumerable<IFirmwareUpdateDeviceComponent> components)
        {
            // As in the disconnection handler, device data is cached first whatever the outcome.
            m_deviceComponents = components;
            m_deviceInfo = deviceInfo;
            switch (m_operation.Step)
            {
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    {
                        AddLogEntry(Severity.Info, "Unexpected reconnection");
                        m_operation.UpdateSummary(Resources.Error_FirmwareUpdateConnected);
                        FinishUpdate(UpdateFirmwareStep.Error);
                    }
                    break;
                // The device reconnecting while its file request is still awaited restarts the
                // timer with a full fresh timeout; with a zero operation Timeout it again has 40
                // seconds to ask for the file.
                case UpdateFirmwareStep.WaitingForFileRequest:
                    {
                        AddLogEntry(Severity.Info, "Restarting timer");
                        StartTimer();
                    }
                    break;
                // A reconnection after a successful transfer signals that the device has restarted
                // with the new firmware, so validation is attempted at once rather than waiting
                // for the timer.
                case UpdateFirmwareStep.ValidatingFileVersion:
                    {
                        ValidateUpdatedFirmwareIfBoxHasResetAndReconnected();
                    }
                    break;
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                    throw new NotSupportedException();
                // Connection changes during the transfer itself are left to the code loader, whose
                // Complete or Error event decides the outcome.
                case UpdateFirmwareStep.TransferringFile:
                    break;
                default:
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        /// <summary>
        /// Inform the update operation that the list of components for the device has changed.
        /// </summary>
        /// <remarks>
        /// For some firmware devices, for example a Bluebox or its wireless
        /// communications chip, the firmware load requires the device to
        /// reset. After it reboots the new firmware might have a different
        /// set of components when compared with the firmware that is being
        /// updated.
        /// What must not happen is for the shutdown of one component to be
        /// allowed but for subsequently the startup of another component to
        /// fail with an addess confliction.
        /// </remarks>
        public void UpdateComponents(AuxiliaryDeviceInfo deviceInfo, IEnumerable<IFirmwareUpdateDeviceComponent> components)
        {
            // Reacts per step exactly as HandleDeviceConnected does, so a changed component list
            // after the reset also triggers validation in ValidatingFileVersion.
            m_deviceComponents = components;
            m_deviceInfo = deviceInfo;
            // Logged before the step check, so the log records the change even when the call then
            // ends the update.
            AddLogEntry(Severity.Info, "Components changed");
            switch (m_operation.Step)
            {
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    {
                        AddLogEntry(Severity.Warning, "Unexpected component change");
                        m_operation.UpdateSummary(Resources.Error_FirmwareUpdateComponentsChanged);
                        FinishUpdate(UpdateFirmwareStep.Error);
                    }
                    break;
                case UpdateFirmwareStep.WaitingForFileRequest:
                    {
                        AddLogEntry(Severity.Info, "Restarting timer");
                        StartTimer();
                    }
                    break;
                case UpdateFirmwareStep.ValidatingFileVersion:
                    {
                        ValidateUpdatedFirmwareIfBoxHasResetAndReconnected();
                    }
                    break;
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                    throw new NotSupportedException();
                case UpdateFirmwareStep.TransferringFile:
                    break;
                default:
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Resets the operation to its first step, starts the loader on the local address and
        /// immediately dispatches the first code file.
        /// </summary>
        private void BeginUpdate(IPAddress localIPAddress)
        {
            m_operation.UpdateStep(UpdateFirmwareStep.BeforeInitialize);
            m_codeLoader.Start(localIPAddress, 0);
            SendNextFile();
        }

        /// <summary>
        /// Takes the next payload from the operation's queue, works out where to send it, arms the
        /// timeout and asks the loader to stream it; an empty queue ends the update with Error.
        /// </summary>
        private void SendNextFile()
        {
            AddLogEntry(Severity.Info, "Sending next file");
            CodeLoadingPayload nextPayload = null;
            // DequeueCodeFile signals an empty queue by throwing, which is turned into a null
            // payload so both cases share the error branch below.
            try
            {
                nextPayload = m_operation.DequeueCodeFile();
            }
            catch (InvalidOperationException)
            {
                // The queue is empty.
            }
            if (nextPayload != null)
            {
                m_operation.UpdateStep(UpdateFirmwareStep.PreparingFileForSend);
                UpdateFirmwareStep nextStep = UpdateFirmwareStep.WaitingForFileRequest;
                // If the payload includes a port then we need to send to the appropriate port.
                IPEndPoint endPoint;
                // A positive payload port overrides only the port: the host address still comes
                // from the constructor's end point, so a payload port of 5000 sends to that host
                // on port 5000, while zero or a negative port keeps the original end point.
                if (nextPayload.Port > 0)
                {
                    endPoint = new IPEndPoint(m_endPoint.Address, nextPayload.Port);
                }
                else
                {
                    endPoint = m_endPoint;
                }
                AddLogEntry(Severity.Debug, "Connecting to: " + endPoint.ToString());
                // The timer is armed before the stream is offered, so the wait for the device's
                // file request is bounded from the moment sending begins.
                StartTimer();
                m_codeLoader.SendStream(endPoint, nextPayload.Source, nextPayload.Target, nextPayload.Section);
                // The step becomes WaitingForFileRequest only after SendStream returns; the first
                // progress event seen in that step is what marks the start of the transfer.
                m_operation.UpdateStep(nextStep);
            }
            else
            {
                // Ending here invokes the completion callback, so an update started with no
                // payload never reaches the transfer steps.
                AddLogEntry(Severity.Warning, "Queue of code files left to send unexpectedly empty.");
                m_operation.UpdateSummary(Resources.Error_FirmwareUpdateProgress);
                FinishUpdate(UpdateFirmwareStep.Error);
            }
        }

        /// <summary>
        /// Replaces any running timer with a new one-shot timer, so each call restarts the
        /// countdown from the full timeout.
        /// </summary>
        private void StartTimer()
        {
            StopTimer();
            // A zero operation Timeout selects the 40 second default; any other value, such as 2
            // minutes, is used as given.
            var timeout = m_operation.Timeout == TimeSpan.Zero ? s_timeout : m_operation.Timeout;
            // An infinite period makes the timer fire once; it is only rearmed by another
            // StartTimer call.
            m_timer = new Timer(m_timer_Elapsed, null, timeout, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Does nothing when no timer exists, so callers can stop it unconditionally.
        /// </summary>
        private void StopTimer()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread after a loader error or failed completion and ends the
        /// update with Error whatever the current step is, unless the updater has been disposed in
        /// the meantime.
        /// </summary>
        private void OnCodeLoadError()
        {
            if (!m_isDisposed)
            {
                FinishUpdate(UpdateFirmwareStep.Error);
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread after the one-shot timer fires and decides, from the step
        /// at that moment, whether the expiry means an error, a timeout or a late validation.
        /// </summary>
        private void OnTimerElapsed()
        {
            if (!m_isDisposed)
            {
                switch (m_operation.Step)
                {
                    // In these steps the updater is not waiting on the device, so an expiry is
                    // reported as an unexpected error rather than a timeout.
                    case UpdateFirmwareStep.BeforeInitialize:
                    case UpdateFirmwareStep.PreparingFileForSend:
                    case UpdateFirmwareStep.TransferringFile:
                    case UpdateFirmwareStep.Completed:
                    case UpdateFirmwareStep.Error:
                    case UpdateFirmwareStep.TimedOut:
                    case UpdateFirmwareStep.Finalizing:
                        {
                            AddLogEntry(Severity.Warning, "Unexpected timeout");
                            m_operation.UpdateSummary(Resources.Error_FirmwareUpdateUnexpectedTimeout);
                            FinishUpdate(UpdateFirmwareStep.Error);
                        }
                        break;
                    // The device never asked for the file within the timeout, so the update ends
                    // as TimedOut rather than Error.
                    case UpdateFirmwareStep.WaitingForFileRequest:
                        {
                            AddLogEntry(Severity.Warning, "Timeout waiting for device to request file - make sure firewalls are disabled");
                            m_operation.UpdateSummary(Resources.Error_FirmwareUpdateWaitingForFileRequestTimeout);
                            FinishUpdate(UpdateFirmwareStep.TimedOut);
                        }
                        break;
                    // After a successful transfer the timer bounds the wait for the device to
                    // reset and reconnect; if the predicate already reports the device connected,
                    // validation runs now even though no reconnection was signalled.
                    case UpdateFirmwareStep.ValidatingFileVersion:
                        {
                            if (m_isDeviceConnected())
                            {
                                ValidateUpdatedFirmware();
                            }
                            else
                            {
                                AddLogEntry(Severity.Warning, "Timeout waiting for device to reconnect - file validation not possible");
                                m_operation.UpdateSummary(Resources.Error_FirmwareUpdateValidatingFileVersionOnReconnectTimeout);
                                FinishUpdate(UpdateFirmwareStep.TimedOut);
                            }
                        }
                        break;
                    case UpdateFirmwareStep.CheckingDeviceCapabilities:
                    case UpdateFirmwareStep.DeletingSetup:
                    case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                        throw new NotSupportedException();
                    default:
                        throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
                }
            }
            else
            {
                // A callback queued before Dispose can still arrive here; it is only logged.
                AddLogEntry(Severity.Warning, "Timeout after disposal");
            }
        }

        /// <summary>
        /// Checks the reported components against the sent payload, writes any mismatch text to the
        /// summary, and then either sends the next queued file or finishes with Completed or Error.
        /// </summary>
        private void ValidateUpdatedFirmware()
        {
            var pass = true;
            var errors = new List<string>();
            // Without a payload nothing is verified: pass stays true and the error list stays
            // empty, so the file counts as validated.
            if (m_operation.Payload != null)
            {
                m_operation.UpdateStep(UpdateFirmwareStep.ValidatingFileVersion);
                pass = m_operation.Payload.VerifyDeviceComponents(m_deviceComponents, m_deviceInfo.ToString(), m_operation.Step.ToString(), errors);
            }
            // Error texts are joined with no separator, so messages "A." and "B." give the summary
            // "A.B.".
            m_operation.UpdateSummary(String.Concat(errors.ToArray()));
            if (pass)
            {
                AddLogEntry(Severity.Info, "Sent file matches file on box");
                // Completed is set before the queue check, so a multi-file update passes through
                // Completed briefly before SendNextFile moves it to PreparingFileForSend.
                m_operation.UpdateStep(UpdateFirmwareStep.Completed);
                if (m_operation.CodeFileQueueLength > 0)
                {
                    SendNextFile();
                }
                else
                {
                    AddLogEntry(Severity.Info, "Completed firmware update");
                    FinishUpdate(UpdateFirmwareStep.Completed);
                }
            }
            else
            {
                AddLogEntry(Severity.Info, "Completed firmware update: versions do not match");
                FinishUpdate(UpdateFirmwareStep.Error);
            }
        }

        /// <summary>
        /// Each end path goes through here; the final step is set before the callback runs, so the
        /// owner sees Completed, Error or TimedOut when it is notified.
        /// </summary>
        private void FinishUpdate(UpdateFirmwareStep result)
        {
            m_operation.UpdateStep(result);
            m_onComplete.Invoke();
        }

        /// <summary>
        /// Called from the connection and component-change handlers; while the predicate reports
        /// the device disconnected it does nothing and leaves the timer running, so the timeout
        /// path can end the wait.
        /// </summary>
        private void ValidateUpdatedFirmwareIfBoxHasResetAndReconnected()
        {
            if (m_isDeviceConnected())
            {
                StopTimer();
                ValidateUpdatedFirmware();
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Translates loader progress into step changes and a step proportion between 0 and 1;
        /// progress in any step other than waiting or transferring ends the update with Error.
        /// </summary>
        private void m_codeLoader_Progress(object sender, ProgressEventArgs e)
        {
            switch (m_operation.Step)
            {
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.ValidatingFileVersion:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    {
                        AddLogEntry(Severity.Warning, "Unexpected progress event");
                        m_operation.UpdateSummary(Resources.Error_FirmwareUpdateProgress);
                        FinishUpdate(UpdateFirmwareStep.Error);
                    }
                    break;
                case UpdateFirmwareStep.WaitingForFileRequest:
                    {
                        // Any progress event in Wait for File Request step means that
                        // data transfer has begun - so stop the timer.
                        AddLogEntry(Severity.Info, "File transfer started - stopping timer");
                        StopTimer();
                        m_operation.UpdateStep(UpdateFirmwareStep.TransferringFile);
                        // The first event may already carry transferred bytes, so its fraction is
                        // recorded too; for example Value 256 with Max 1024 gives 0.25.
                        m_operation.UpdateStepProportion(Math.Min(1.0,(double)e.Value/e.Max));
                    }
                    break;
                case UpdateFirmwareStep.TransferringFile:
                    {
                        // A count beyond the file size is only logged and is not treated as a
                        // failure.
                        if (e.Value > e.Max)
                        {
                            AddLogEntry(Severity.Error, "Sent {0} KB which is greater than file size {1} KB)", e.Value/1024, e.Max/1024);
                        }
                        // The proportion is capped at 1.0, so Value 1200 with Max 1024 still
                        // reports 1.0.
                        m_operation.UpdateStepProportion(Math.Min(1.0, (double)e.Value/e.Max));
                    }
                    break;
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                    throw new NotSupportedException();
                default:
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        /// <summary>
        /// Handles the loader finishing a stream; a completion is expected only during
        /// TransferringFile, and every other listed step treats it as an error.
        /// </summary>
        private void m_codeLoader_Complete(object sender, CompleteEventArgs e)
        {
            switch (m_operation.Step)
            {
                case UpdateFirmwareStep.BeforeInitialize:
                case UpdateFirmwareStep.PreparingFileForSend:
                case UpdateFirmwareStep.WaitingForFileRequest:
                case UpdateFirmwareStep.ValidatingFileVersion:
                case UpdateFirmwareStep.Completed:
                case UpdateFirmwareStep.Error:
                case UpdateFirmwareStep.TimedOut:
                case UpdateFirmwareStep.Finalizing:
                    {
                        AddLogEntry(Severity.Warning, "Unexpected complete event");
                        m_operation.UpdateSummary(Resources.Error_FirmwareUpdateCompleted);
                        FinishUpdate(UpdateFirmwareStep.Error);
                    }
                    break;
                case UpdateFirmwareStep.TransferringFile:
                    {
                        // On success the operation moves to validation and the timer is restarted
                        // to bound the wait for the device to reset; HandleDeviceConnected,
                        // UpdateComponents or the timer then carries on from there.
                        if (e.Success)
                        {
                            AddLogEntry(Severity.Info, "Response received: " + e.Message);
                            m_operation.UpdateStep(UpdateFirmwareStep.ValidatingFileVersion);
                            m_operation.UpdateStepProportion(1.0);
                            StartTimer();
                        }
                        else
                        {
                            AddLogEntry(Severity.Warning, "Error response received: " + e.Message);
                            m_operation.UpdateSummary(e.Message);
                            // The failure message is stored now, but ending the update is queued
                            // on the dispatcher, so the step stays TransferringFile until
                            // OnCodeLoadError runs.
                            m_dispatcher.BeginInvoke(new Action(OnCodeLoadError));
                        }
                    }
                    break;
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                case UpdateFirmwareStep.DeletingSetup:
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                    throw new NotSupportedException();
                default:
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
            }
        }

        /// <summary>
        /// After logging the loader's error value, the update is ended through the dispatcher
        /// whatever the current step is.
        /// </summary>
        private void m_codeLoader_Error(object sender, ErrorEventArgs e)
        {
            AddLogEntry(Severity.Info, "Code loader error: " + e.Value);
            m_dispatcher.BeginInvoke(new Action(OnCodeLoadError));
        }

        /// <summary>
        /// A System.Threading.Timer callback runs on a thread-pool thread, so only logging happens
        /// here and the step logic is queued to the dispatcher.
        /// </summary>
        private void m_timer_Elapsed(object unused)
        {
            AddLogEntry(Severity.Warning, "Firmware update operation timed out");
            m_dispatcher.BeginInvoke(new Action(OnTimerElapsed));
        }

        #endregion

        /// <summary>
        /// Marks description as a format string for JetBrains analysis, matching the parameter
        /// values passed with it.
        /// </summary>
        [StringFormatMethod("description")]
        private void AddLogEntry(Severity severity, string description, params object[] parameterValues)
        {
            // Empty text is rejected along with null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(description))
            {
                throw new ArgumentNullException("description");
            }
            string data;
            // When a payload is set, entries also name its components and target file; either way
            // they carry the device description and the current step.
            if (m_operation.Payload != null)
            {
                // The description is inserted as a format argument, so placeholders in it, such as
                // the KB counts from the progress handler, pass through this formatting unchanged.
                data = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (component(s): {2}, file: {3}, state '{4}')", m_deviceInfo.ToString(), description, m_operation.Payload.ComponentNamesString, m_operation.Payload.Target, m_operation.Step);
            }
            else
            {
                data = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (state '{2}')", m_deviceInfo.ToString(), description, m_operation.Step);
            }
            // The parameter values are handed to Log.Add together with the composed text rather
            // than applied here.
            Log.Add(severity, s_source, data, parameterValues);
        }

        #endregion
    }
}
