/*
 * Base for the states of a device: it listens to the device's connection and auxiliary-device
 * change events and turns both into calls to the abstract OnConnectionStateChanged, where an empty
 * name stands for the device itself and any other name for an auxiliary device. Subclasses react
 * by raising Connected, Disconnected, Completed or Error through the protected On... methods.
 * Dispose detaches from the device and sets Device to null. It also supplies the endpoints of a
 * connected EthernetDevice, its parent service and the timeout to use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using DordaVio.Toolset.Ethernet.Properties;

namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// Deriving from DispatcherObject ties each state to the Dispatcher of the thread that creates
    /// it.
    /// </summary>
    internal abstract class DeviceState : DispatcherObject, IDisposable
    {
        #region Member Variables
        // It is expected that the device will not respond within a short period of time, 
        // therefore use a default of 16 seconds.
        static TimeSpan s_defaultTimeout = TimeSpan.FromSeconds(16);
        /// <summary>
        /// Returned by OSEndPoint when no connected EthernetDevice is available: IPAddress.None
        /// with the highest port, so callers get an endpoint instead of null.
        /// </summary>
        static IPEndPoint s_dummyEndPoint = new IPEndPoint(IPAddress.None, 65535);
        /// <summary>
        /// Snapshot of auxiliary device names, compared with the device's current list on each
        /// change to find what was added or removed.
        /// </summary>
        List<String> m_connectedAuxiliaries;
        #endregion
        #region Public Properties

        public abstract DeviceStateType StateType { get; }

        #endregion

        #region Public Methods

        public abstract void Initialize();

        /// <summary>
        /// ancillaryName is empty for the device itself and otherwise names an auxiliary device;
        /// isConnected is its new state.
        /// </summary>
        protected abstract void OnConnectionStateChanged(String ancillaryName, Boolean isConnected);

        #endregion

        #region Constructor

        protected DeviceState(IDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // The debug setting makes the timeout infinite; otherwise the 16 second default
            // applies. It is set only here.
            ResetTimeout = Settings.Default.UseDebugConnectionTimeout ? Timeout.InfiniteTimeSpan : s_defaultTimeout;

            Device = device;
            Device.IsConnectedChanged += Device_IsConnectedChanged;
            Device.ConnectedAuxiliaryDevicesChanged += Device_ConnectedAuxiliaryDevicesChanged;

            // A copy, so later changes to the device's list show up as a difference.
            m_connectedAuxiliaries = new List<String>(Device.ConnectedAuxiliaryDevices);
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(false) does nothing here, since the only things released are managed event
        /// subscriptions.
        /// </summary>
        ~DeviceState()
        {
            Dispose(false);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // The null check turns a second Dispose into a no-op for the unsubscribe.
                if (Device != null)
                {
                    Device.IsConnectedChanged -= Device_IsConnectedChanged;
                    Device.ConnectedAuxiliaryDevicesChanged -= Device_ConnectedAuxiliaryDevicesChanged;
                    Device = null;
                }

                IsDisposed = true;
            }
        }

        #endregion

        #region Events

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler Completed;
        public event EventHandler Error;

        #endregion

        #region Protected properties

        protected IDevice Device { get; private set; }
        /// <summary>
        /// The device's main endpoint is the one stored under the empty key; without a connected
        /// EthernetDevice the dummy endpoint is returned.
        /// </summary>
        protected IPEndPoint OSEndPoint
        {
            get
            {
                IDictionary<String, IPEndPoint> endPoints = DeviceEndPoints;
                return endPoints == null ? s_dummyEndPoint : endPoints[String.Empty];
            }
        }

        /// <summary>
        /// Null unless Device is an EthernetDevice that is currently connected.
        /// </summary>
        protected IDictionary<String, IPEndPoint> DeviceEndPoints
        {
            get
            {
                IDictionary<String, IPEndPoint> endPoints = null;
                EthernetDevice ethernetDevice = Device as EthernetDevice;
                if(ethernetDevice != null && ethernetDevice.IsConnected)
                {
                    endPoints = ethernetDevice.IPEndPoints;
                }
                return endPoints;
            }
        }

        public Boolean IsDisposed { get; private set; }

        #endregion

        #region Protected methods

        protected virtual void OnCompleted(EventArgs args)
        {
            if (Completed != null)
            {
                Completed(this, args);
            }
        }

        protected virtual void OnError(EventArgs args)
        {
            if (Error != null)
            {
                Error(this, args);
            }
        }

        protected virtual void OnConnected(EventArgs args)
        {
            if (Connected != null)
            {
                Connected(this, args);
            }
        }

        protected virtual void OnDisconnected(EventArgs args)
        {
            if (Disconnected != null)
            {
                Disconnected(this, args);
            }
        }

        #endregion
        #region Device Event Handling

        void Device_IsConnectedChanged(object sender, EventArgs e)
        {
            // A null Device reads as disconnected.
            OnConnectionStateChanged(String.Empty, Device?.IsConnected == true);
        }

        /// <summary>
        /// Example: snapshot {A, B} and current list {B, C} give disconnected A, then connected C,
        /// leaving the snapshot {B, C}. Disconnections are reported before connections, and the
        /// snapshot is updated right after each call.
        /// </summary>
        void Device_ConnectedAuxiliaryDevicesChanged(object sender, EventArgs e)
        {
            // Connected now
            List<String> connected = new List<string>(Device.ConnectedAuxiliaryDevices.Where(aux => !m_connectedAuxiliaries.Contains(aux)));
            // Disconnected now
            List<String> disconnected = new List<String>(m_connectedAuxiliaries.Where(aux => !Device.ConnectedAuxiliaryDevices.Contains(aux)).ToList());
            foreach(string ancillaryName in disconnected)
            {
                OnConnectionStateChanged(ancillaryName, false);
                m_connectedAuxiliaries.Remove(ancillaryName);
            }

            foreach(string ancillaryName in connected)
            {
                OnConnectionStateChanged(ancillaryName, true);
                m_connectedAuxiliaries.Add(ancillaryName);
            }
        }

        #endregion
        #region Protected properties

        /// <summary>
        /// Null when Device is not an EthernetDevice.
        /// </summary>
        protected EthernetService ParentService
        {
            get
            {
                EthernetDevice ethernetDevice = Device as EthernetDevice;
                return ethernetDevice == null ? null : ethernetDevice.ParentService;
            }
        }

        protected TimeSpan ResetTimeout { get; private set; }

        #endregion
    }
}
