using System;
using System.Globalization;
using System.Linq;
using Qualefen.Chp.FirmwareUpdate;
using Qualefen.Chp.Communication;
using DordaVio.CodeLoading;
using DordaVio.Diagnostics;
using Qualefen.Chp.Communication.Connectivity;

namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// Represents the 'updating firmware' device state.
    /// </summary>
    class UpdatingFirmwareState : DeviceState
    {
        private FirmwareUpdater m_firmwareUpdate;
        private EthernetDevice m_device;
        private Action m_retrieveVersionsCallback;

        private const string s_source = "UpdatingFirmwareState";            // Name used when logging

        private const int s_firmwareUpdateProgressPort = 49222;
        
        #region Constructor
        
        /// <summary>
        /// Constructs an instance of the UpdatingFirmwareState class.
        /// </summary>
        /// <param name="device">The device the state applies to.</param>
        /// <param name="codeLoader">The code loader to use for firmware binaries.</param>
        /// <param name="operation">Describes the operation to perform (firmware update or recovery).</param>
        /// <remarks>Throws new ArgumentNullException if operation is null.</remarks>
        public UpdatingFirmwareState(IDevice device, ICodeLoader codeLoader,
            UpdateEthernetFirmwareOperation operation) : base(device)
        {
            if (operation == null)
                throw new ArgumentNullException("operation");

            ((IFirmwareUpdateableDevice)Device).ComponentsChanged += Device_ComponentsChanged;

            // m_device is null when the device is not an EthernetDevice, and the version-retrieval
            // event is then not subscribed.
            m_device = Device as EthernetDevice;
            if (m_device != null)
            {
                m_device.VersionRetrieverRetrievedVersions += m_device_VersionRetrieverRetrievedVersions;
            }

            // The updater gets whether the device supports reset, a connection check that reads
            // m_device on every call, and StoreRetrieveVersionsCallback, which it calls to request
            // component versions.
            m_firmwareUpdate = new FirmwareUpdater(Device.Key.ToDeviceInfo(), codeLoader, operation, ResetTimeout,
                Device is IResettableDevice,
                () => m_device.IsConnected,
                StoreRetrieveVersionsCallback);
            m_firmwareUpdate.Error += m_firmwareUpdate_Error;
            m_firmwareUpdate.Completed += m_firmwareUpdate_Completed;

            // Resets are only observed for resettable devices, matching the flag passed to the
            // updater above.
            IResettableDevice resettableDevice = Device as IResettableDevice;
            if (resettableDevice != null)
            {
                resettableDevice.ResetDetected += Device_ResetDetected;
            }
        }

        #endregion

        #region Dispose Management

        /// <summary>
        /// The dispose logic.
        /// </summary>
        /// <param name="disposing">Whether to dispose of managed resources (true) or not (false).</param>
        protected override void Dispose(bool disposing)
        {
            // Every handler added in the constructor is removed here, so events raised later by
            // the device or updater cannot reach this disposed state.
            if (disposing)
            {
                if (m_firmwareUpdate != null)
                {
                    m_firmwareUpdate.Error -= m_firmwareUpdate_Error;
                    m_firmwareUpdate.Completed -= m_firmwareUpdate_Completed;
                    m_firmwareUpdate.Dispose();
                }

                if (Device != null)
                {
                    if (m_device != null)
                    {
                        m_device.VersionRetrieverRetrievedVersions -= m_device_VersionRetrieverRetrievedVersions;
                        // This undoes the flag set in Initialize before saving, so the saved
                        // details keep the discovered name without the empty-name allowance.
                        m_device.DevicePresenceContext.Details.DeviceNameMayDiscoverAsEmpty = false;

                        // RDC36557: Save the Device Name that was discovered. 
                        m_device.ParentService.Save();
                    }

                    ((IFirmwareUpdateableDevice)Device).ComponentsChanged -= Device_ComponentsChanged;
                    IResettableDevice resettableDevice = Device as IResettableDevice;
                    if (resettableDevice != null)
                    {
                        resettableDevice.ResetDetected -= Device_ResetDetected;
                    }
                }
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Throws ArgumentNullException for a null or empty message. Entries are prefixed with the
        /// device key and the operation step, plus the payload's components and target file when a
        /// payload exists. If there is no payload and Device is null, the prefix is "Removed
        /// Device". parameterValues are passed to Log.Add unchanged.
        /// </summary>
        private void AddLogEntry(Severity severity, string message, params object[] parameterValues)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException("message");

            string logMessage;
            UpdateFirmwareOperation operation = m_firmwareUpdate.Operation;

            if (operation.Payload != null)
            {
                logMessage = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (component(s): {2}, file: {3}, state '{4}')",
                    Device.Key, message,
                    operation.Payload.ComponentNamesString,
                    operation.Payload.Target,
                    operation.Step);
            }
            else
            {
                logMessage = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (state '{2}')",
                    Device != null ? Device.Key.ToString() : "Removed Device",
                    message,
                    operation.Step);
            }

            Log.Add(severity, s_source, logMessage, parameterValues);
        }

        #endregion

        #region IDeviceState Implementation

        /// <summary>
        /// Returns the state of the device.
        /// </summary>
        public override DeviceStateType StateType { get { return DeviceStateType.UpdatingFirmware; } }

        /// <summary>
        /// Initializes the UpdatingFirmwareState class (prepares the class for use).
        /// </summary>
        public override void Initialize()
        {
            if (m_device == null)
                return;

            m_firmwareUpdate.Initialize(m_device.UtilitySocketHandler, m_device.IPEndPoints, m_device.DevicePresenceContext);

            // RDC36557: Set the device to discover updates to the "Device Name" field during firmware update.
            m_device.DevicePresenceContext.Details.DeviceNameMayDiscoverAsEmpty = true;
            // This saves the flag set above, so the changed discovery setting is persisted while
            // the update runs.
            m_device.ParentService.Save();
        }

        /// <summary>
        /// Called when the connection state of the device changes.
        /// </summary>
        /// <param name="ancillaryName">The ancillary device that just connected/disconnected (empty if the primary device).</param>
        /// <param name="isConnected">Whether the device has just been connected (true) or disconnected (false).</param>
        protected override void OnConnectionStateChanged(string ancillaryName, bool isConnected)
        {
            // Only the primary device is handled here; connection changes of ancillary devices are
            // ignored.
            if (string.IsNullOrEmpty(ancillaryName))
            {
                if (!isConnected)
                {
                    AddLogEntry(Severity.Information, "Socket disconnected");
                    // The discovered-devices list is null when the device is not an
                    // EthernetDevice.
                    m_firmwareUpdate.HandleDeviceDisconnected
                        (
                            Device.DeviceName, 
                            m_device?.ParentService.Discovery.DevicesOnNetwork, 
                            Device.Key.ToDeviceInfo()
                        );
                }
                else
                {
                    AddLogEntry(Severity.Information, "Socket connected");
                    // Connect and reset both give the updater the same progress port, taken from
                    // one constant.
                    m_firmwareUpdate.HandleDeviceConnected
                        (
                            s_firmwareUpdateProgressPort, 
                            Device.ConnectedAncillaryDevices
                        );
                }
           }
        }

        /// <summary>
        /// Called when an error is detected.
        /// </summary>
        /// <param name="args">Arguments for the event.</param>
        protected override void OnError(EventArgs args)
        {
            base.OnError(args);
        }

        /// <summary>
        /// Called when the device has disconnected.
        /// </summary>
        /// <param name="args">Arguments for the event.</param>
        protected override void OnDisconnected(EventArgs args)
        {
            AddLogEntry(Severity.Information, "Disconnected");
            base.OnDisconnected(args);
        }

        /// <summary>
        /// Called when an operation has completed.
        /// </summary>
        /// <param name="args">Arguments for the event.</param>
        protected override void OnCompleted(EventArgs args)
        {
            AddLogEntry(Severity.Information, "Completed firmware update");
            base.OnCompleted(args);
        }
        #endregion
        #region Event Implementation

        /// <summary>
        /// Handles the ResetDetected event
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The EventArgs</param>
        private void Device_ResetDetected(object sender, EventArgs e)
        {
            // The second argument is true only when the device has a non-empty setup identifier.
            m_firmwareUpdate.ProcessDeviceReset
                (
                    s_firmwareUpdateProgressPort, 
                    Device.SetupIdentifier != Guid.Empty, 
                    Device.ConnectedAncillaryDevices,
                    ((IFirmwareUpdateableDevice)Device).Components.Cast<IFirmwareUpdateDeviceComponent>()
                );
        }

        private void Device_ComponentsChanged(object sender, EventArgs e)
        {
            // Components may be null; the ?. operator then passes null to the updater instead of
            // throwing.
            m_firmwareUpdate.UpdateComponents
                (
                    Device.ConnectedAncillaryDevices, 
                    ((IFirmwareUpdateableDevice)Device).Components?.Cast<IFirmwareUpdateDeviceComponent>()
                ); 
        }
        /// <summary>
        /// Handles the Error event from the object returned from device.FirmwareUpdate().
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The arguments for the event.</param>
        private void m_firmwareUpdate_Error(object sender, EventArgs e)
        {
            OnError(e);
        }

        /// <summary>
        /// Handles the Completed event from the object returned from device.FirmwareUpdate().
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The arguments for the event.</param>
        private void m_firmwareUpdate_Completed(object sender, EventArgs e)
        {
            OnCompleted(e);
        }

        private void m_device_VersionRetrieverRetrievedVersions(object sender, RetrievedVersionEventArgs e)
        {
            // Versions that arrive before the updater has stored a callback are ignored.
            m_retrieveVersionsCallback?.Invoke();
        }
        #endregion

        /// <summary>
        /// The callback is stored before versions are requested, so a RetrievedVersions event
        /// raised during the request already finds it.
        /// </summary>
        private void StoreRetrieveVersionsCallback(Action callback)
        {
            m_retrieveVersionsCallback = callback;
            m_device.RetrieveVersions(true);
        }
    }
}
