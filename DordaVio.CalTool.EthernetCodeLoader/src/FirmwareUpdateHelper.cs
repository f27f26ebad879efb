/*
 * Drives one firmware update for a single Ethernet device by wrapping a FirmwareUpdater and
 * feeding it the device's events. Connection changes, component changes, detected resets and
 * retrieved versions become calls on the updater, and the updater's Error and Completed are raised
 * again as this class's own events. Callers construct it, call Initialize once to hand over the
 * device's socket handler, endpoints and presence context, and later Dispose it, which detaches
 * the handlers and clears the presence flag that Initialize set. The updater registers a
 * retrieve-versions callback through StoreRetrieveVersionsCallback, and that callback runs on each
 * RetrievedVersions event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.FirmwareUpdate;
using DordaVio.CalTool.EthernetCodeLoader.Device;
using DordaVio.CalTool.EthernetCodeLoader.Properties;
using DordaVio.CodeLoading;
using DordaVio.Diagnostics;
using static DordaVio.Diagnostics.Log;

namespace DordaVio.CalTool.EthernetCodeLoader
{

    internal class FirmwareUpdateHelper : IDisposable
    {
        private FirmwareUpdater m_firmwareUpdate;
        private EthernetDevice m_device;
        private Action m_retrieveVersionsCallback;
        /// <summary>
        /// Reset timeout used unless the UseDebugConnectionTimeout setting selects an infinite
        /// wait.
        /// </summary>
        private static readonly TimeSpan s_defaultTimeout = TimeSpan.FromSeconds(16);
        private const string s_source = "FirmwareUpdateHelper";
        /// <summary>
        /// Port number handed to the updater whenever the device connects or a reset is detected.
        /// </summary>
        private const int s_firmwareUpdateProgressPort = 49222;
        /// <summary>
        /// Fallback endpoint (IPAddress.None, port 65535) returned by OSEndPoint while there are no
        /// connected device endpoints, so the property still has a value without a connection.
        /// </summary>
        private static readonly IPEndPoint s_dummyEndPoint = new IPEndPoint(IPAddress.None, 65535);

        public FirmwareUpdateHelper(EthernetDevice device, ICodeLoader codeLoader, UpdateEthernetFirmwareOperation operation)
        {
            // Store device and assign events

            m_device = device ?? throw new ArgumentNullException(nameof(device));
            // With the user setting at its default of False the timeout is 16 seconds, and True
            // gives Timeout.InfiniteTimeSpan; the value is passed to FirmwareUpdater below.
            ResetTimeout = Settings.Default.UseDebugConnectionTimeout ? Timeout.InfiniteTimeSpan : s_defaultTimeout;

            m_device.IsConnectedChanged += m_device_IsConnectedChanged;
            m_device.ComponentsChanged += m_device_ComponentsChanged;
            m_device.RetrievedVersions += m_device_RetrievedVersions;
            m_device.ResetDetected += m_device_ResetDetected;

            // Create firmware upgrade object
            m_firmwareUpdate = new FirmwareUpdater(m_device.DeviceInfo, codeLoader, operation, ResetTimeout, true,
                                                    () => m_device.IsConnected, StoreRetrieveVersionsCallback);
            // The lambda above lets the updater read m_device.IsConnected live.
            // StoreRetrieveVersionsCallback is how the updater registers the action that later
            // runs on RetrievedVersions. Its Error and Completed events are forwarded unchanged
            // through OnError and OnCompleted.
            m_firmwareUpdate.Error += m_firmwareUpdate_Error;
            m_firmwareUpdate.Completed += m_firmwareUpdate_Completed;
        }


        /// <summary>
        /// A second call only sets IsDisposed again, because each released field is null-checked
        /// and then cleared.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_firmwareUpdate != null)
                {
                    m_firmwareUpdate.Error -= m_firmwareUpdate_Error;
                    m_firmwareUpdate.Completed -= m_firmwareUpdate_Completed;

                    m_firmwareUpdate.Dispose();
                    m_firmwareUpdate = null;
                }

                if (m_device != null)
                {
                    // Remove events
                    m_device.IsConnectedChanged -= m_device_IsConnectedChanged;
                    m_device.RetrievedVersions -= m_device_RetrievedVersions;

                    // disregard disconnect events
                    m_device.DevicePresenceContext.Details.DeviceNameMayDiscoverAsEmpty = false;

                    m_device.ComponentsChanged -= m_device_ComponentsChanged;
                    m_device.ResetDetected -= m_device_ResetDetected;

                    m_device = null;
                }

                IsDisposed = true;
            }
        }

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        public event EventHandler Completed;

        public event EventHandler Error;

        /// <summary>
        /// Looks up the endpoint stored under the empty-string key, the same name
        /// OnConnectionStateChanged treats as the device itself. While the device is disconnected,
        /// DeviceEndPoints is null and s_dummyEndPoint is returned.
        /// </summary>
        protected IPEndPoint OSEndPoint => DeviceEndPoints is IDictionary<string, IPEndPoint> endPoints ? endPoints[string.Empty] : s_dummyEndPoint;

        protected IDictionary<string, IPEndPoint> DeviceEndPoints
        {
            get
            {
                IDictionary<string, IPEndPoint> returnValue = null;
                // Null unless a device is attached and connected, so endpoints are not handed out
                // after a disconnect or after Dispose.
                if (m_device != null && m_device.IsConnected)
                {
                    returnValue = m_device.IPEndPoints;
                }

                return returnValue;
            }
        }

        public bool IsDisposed { get; private set; }

        protected TimeSpan ResetTimeout { get; private set; }

        public void Initialize()
        {
            // Perform initialization of firmware upgrade
            m_firmwareUpdate.Initialize(m_device.UtilitySocketHandler, m_device.IPEndPoints, m_device.DevicePresenceContext);

            // make sure to pickup re-connects so continue to disregard so perform a set on property here
            m_device.DevicePresenceContext.Details.DeviceNameMayDiscoverAsEmpty = true;
        }

        /// <summary>
        /// Only the main device (empty ancillary name) is handled here, and ancillary connection
        /// changes are ignored. A connect passes the progress port and the current ancillary list
        /// to the updater. A disconnect passes the device name, the devices on the network and the
        /// device info.
        /// </summary>
        private void OnConnectionStateChanged(string ancillaryName, bool isConnected)
        {
            if (string.IsNullOrEmpty(ancillaryName))
            {
                if (isConnected)
                {
                    AddLogEntry(Severity.NormalActivity, "Socket connected");

                    m_firmwareUpdate.HandleDeviceConnected(s_firmwareUpdateProgressPort, m_device.ConnectedAncillaryDevices);
                }
                else
                {
                    AddLogEntry(Severity.NormalActivity, "Socket disconnected");

                    m_firmwareUpdate.HandleDeviceDisconnected(m_device.DeviceName, m_device?.ParentService.Discovery.DevicesOnNetwork, m_device.DeviceInfo);
                }
            }
        }

        protected virtual void OnCompleted(EventArgs args)
        {
            AddLogEntry(Severity.NormalActivity, "Completed firmware update");

            Completed?.Invoke(this, args);
        }

        protected virtual void OnError(EventArgs args)
        {
            Error?.Invoke(this, args);
        }

        protected virtual void OnConnected(EventArgs args)
        {
            Connected?.Invoke(this, args);
        }

        protected virtual void OnDisconnected(EventArgs args)
        {
            AddLogEntry(Severity.NormalActivity, "Disconnected");

            Disconnected?.Invoke(this, args);
        }


        private void m_device_IsConnectedChanged(object sender, EventArgs e)
        {
            // After Dispose has cleared m_device, the change is reported as disconnected.
            OnConnectionStateChanged(string.Empty, m_device?.IsConnected ?? false);
        }

        private void m_device_ResetDetected(object sender, EventArgs e)
        {
            // A reset passes the progress port plus the device's setup flag, ancillary list and
            // component list to the updater.
            m_firmwareUpdate.ProcessDeviceReset(s_firmwareUpdateProgressPort, m_device.HasSetup, m_device.ConnectedAncillaryDevices, m_device.Components);
        }

        private void m_device_ComponentsChanged(object sender, EventArgs e)
        {
            m_firmwareUpdate.UpdateComponents(m_device.ConnectedAncillaryDevices, m_device.Components);
        }

        private void m_firmwareUpdate_Error(object sender, EventArgs e)
        {
            OnError(e);
        }

        private void m_firmwareUpdate_Completed(object sender, EventArgs e)
        {
            OnCompleted(e);
        }

        private void m_device_RetrievedVersions(object sender, RetrievedVersionEventArgs e)
        {
            // Nothing happens until the updater has registered a callback. Once set, it runs on
            // every later RetrievedVersions event, since it is only replaced by a later
            // registration, never cleared.
            m_retrieveVersionsCallback?.Invoke();
        }

        private void StoreRetrieveVersionsCallback(Action callback)
        {
            // Storing first means a RetrievedVersions raised by the forced retrieval below can
            // already reach the new callback.
            m_retrieveVersionsCallback = callback;

            // Re-retrieve versions on components because they may have changed now that the device has been reset
            // and it may be quite a while before disco/connected again
            m_device.RetrieveVersions(true);
        }

        private void AddLogEntry(Severity severity, string message, params object[] parameterValues)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException(nameof(message));
            }

            string composedMessage;

            // With a payload the entry reads, for example, 'Dev' Socket connected (component(s):
            // A, file: a.bin, state 'Step'). Without one, only the device, the message and the
            // step appear.
            if (m_firmwareUpdate.Operation.Payload != null)
            {
                composedMessage = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (component(s): {2}, file: {3}, state '{4}')",
                                    m_device.DeviceInfo.ToString(), message, m_firmwareUpdate.Operation.Payload.ComponentNamesString, m_firmwareUpdate.Operation.Payload.Target, m_firmwareUpdate.Operation.Step);
            }
            else
            {
                composedMessage = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (state '{2}')", m_device != null ? m_device.DeviceInfo.ToString() : "Removed Device", message, m_firmwareUpdate.Operation.Step);
            }
            // parameterValues go to Log.Add alongside the composed text, not into the format
            // above.
            Add(severity, s_source, composedMessage, parameterValues);
        }
    }
}
