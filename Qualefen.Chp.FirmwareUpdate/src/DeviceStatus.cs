using System;
using System.Net;
using System.Threading;
using Qualefen.Chp.FirmwareUpdate;
using DordaVio.Diagnostics;

namespace Qualefen.Chp.FirmwareUpdate
{
    /// <summary>
    /// Tracks one device's connection state and mirrors it in two manual-reset events, so senders
    /// can block on either a connect or a disconnect.
    /// </summary>
    class DeviceStatus : IDisposable
    {
        private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();
        private readonly ManualResetEvent m_connectedWaitHandle = new ManualResetEvent(false);
        private readonly ManualResetEvent m_disconnectedWaitHandle = new ManualResetEvent(false);
        private bool m_isConnected;
        private const string s_logSource = "MonitoredDevice";

        #region Constructors

        public DeviceStatus(string deviceName, IPEndPoint remoteEndPoint, bool isConnected)
        {
            Log.Add(Severity.Debug, s_logSource, "Monitoring connection status of '{0}' - initially {1}",
                deviceName, isConnected ? "connected" : "disconnected");
            DeviceName      = deviceName;
            RemoteEndPoint  = remoteEndPoint;
            IsConnected     = isConnected;
            if (!isConnected) m_disconnectedWaitHandle.Set();
        }

        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The wait handles are closed here, so handles obtained from the properties must
                // not be waited on after disposal.
                m_lock.Dispose();
                m_connectedWaitHandle.Dispose();
                m_disconnectedWaitHandle.Dispose();
            }
        }

        #endregion

        #region Properties

        /// Gets the friendly name of the device being monitored.
        public string DeviceName { get; private set; }

        /// Gets the remote endpoint of the device being monitored.
        public IPEndPoint RemoteEndPoint { get; private set; }

        /// Gets/sets the current connected status
        public bool IsConnected
        {
            get { return m_isConnected; }
            set
            {
                try
                {
                    // The lock is entered inside the try, and the finally checks IsWriteLockHeld,
                    // so a failed EnterWriteLock never leads to an unmatched ExitWriteLock.
                    m_lock.EnterWriteLock();
                    // Only a real transition logs and touches the events; assigning the current
                    // value again does nothing.
                    if (m_isConnected != value)
                    {
                        m_isConnected   = value;
                        Log.Add(Severity.Debug, s_logSource, "Changed connection status of '{0}' - now {1}",
                            DeviceName, m_isConnected ? @"Connected" : @"Disconnected");
                        if (m_isConnected)
                        {
                            // The old state's handle is reset before the new one is set, so at no
                            // moment are both handles signalled together.
                            m_disconnectedWaitHandle.Reset();
                            m_connectedWaitHandle.Set();
                        }
                        else
                        {
                            m_connectedWaitHandle.Reset();
                            m_disconnectedWaitHandle.Set();
                        }
                    }
                }
                finally
                {
                    if (m_lock.IsWriteLockHeld)
                    {
                        m_lock.ExitWriteLock();
                    }
                }
            }
        }

        /// Gets the manual reset event that is signalled when the device
        /// is connected.
        public WaitHandle ConnectedWaitHandle
        {
            get { return m_connectedWaitHandle; }
        }

        /// Gets the manual reset event that is signalled when the device
        /// has been disconnected.
        public WaitHandle DisconnectedWaitHandle
        {
            get { return m_disconnectedWaitHandle; }
        }

        #endregion

        #region Methods & Operators
        /// Indicate that the device is about to be reset.
        /// When this happens, the monitored device will report that it
        /// has become disconnected and some time later will reconnect.
        ///
        /// To prevent any spurious warnings during sends, call this method
        /// to reset internal state and re-arm the ConnectedWaitHandle before
        /// issuing the reset so that the device is seen as remaining in its
        /// connected state.
        public void ExpectReset()
        {
            // Only the connected handle is cleared; IsConnected and the disconnected handle keep
            // their values. Because the setter acts only on transitions, this handle is set again
            // only after IsConnected goes to false and back to true.
            m_connectedWaitHandle.Reset();
        }

        public void ThrowIfDisconnected(string deviceName)
        {
            // Names are compared ordinally and case-sensitively; a call for any other device name
            // never throws.
            if (DeviceName == deviceName && !IsConnected)
            {
                throw new SendException(
                    Properties.Resources.SendResult_DeviceDisconnected,
                    "Unexpected disconnection");
            }
        }
        #endregion
    }
}
