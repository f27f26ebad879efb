using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using DordaVio.CalTool.EthernetCodeLoader.Device;
using DordaVio.Diagnostics;
using System;
using System.Threading;
using System.Windows.Threading;

namespace DordaVio.CalTool.EthernetCodeLoader.Ethernet.States
{
    /// <summary>
    /// Monitors changes in remote device up time
    /// Derives usefulness from fact resetting a device 
    /// often necessitates changes in firwmare
    /// </summary>
    sealed internal class ResetTimeMonitor : IDisposable
    {
        /// <summary>
        /// Log source 
        /// </summary>
        private const string s_logSource = "ResetTimeMonitor";

        /// <summary>
        /// Time in ms between checks
        /// </summary>
        private const int s_checkIntervalMs = 2000;

        /// <summary>
        /// Dispatcher used to raise events
        /// </summary>
        private Dispatcher m_dispatcher;

        /// <summary>
        /// Remote device
        /// </summary>
        private EthernetDevice m_device;

        /// <summary>
        /// Utility socket handler
        /// </summary>
        private OSUtilitySocketHandler m_utilitySocketHandler;

        /// <summary>
        /// Flag to indicate check enabled
        /// </summary>
        private bool m_isEnabled;

        /// <summary>
        /// Timer to check the remote device up time
        /// </summary>
        private Timer m_timer;

        /// <summary>
        /// Last reset time
        /// </summary>
        private DateTime m_resetTime = DateTime.MaxValue;

        /// <summary>
        /// Flag to track whether this instance is disposed
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Construction
        /// </summary>
        /// <param name="device">The remote device</param>
        /// <exception cref="ArgumentNullException"></exception>
        public ResetTimeMonitor(EthernetDevice device)
        {
            // A null device would otherwise fail later inside the log calls and the socket lookup,
            // not here.
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            m_device = device;
            // Captures the dispatcher of the thread that constructs the monitor. Timer and socket
            // callbacks are marshalled back to it, so construct it on the UI thread.
            m_dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Release owned resources
        /// </summary>
        public void Dispose()
        {
            // Dispose only stops the checks and sets the flag. After this, queued dispatcher calls
            // are no longer posted.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing pattern
        /// </summary>
        /// <param name="isDisposing">True if being disposed, otherwise false if finalizing</param>
        private void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                Stop();

                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Get reset time
        /// </summary>
        public DateTime ResetTime
        {
            get
            {
                return m_resetTime;
            }
            private set
            {
                // If it has changed then raise events
                if (value != m_resetTime)
                {
                    // MaxValue means no time has been received yet. The first reply only sets a
                    // baseline, so a change is reported only from the second distinct value on.
                    bool raiseEvent = (m_resetTime != DateTime.MaxValue);

                    m_resetTime = value;

                    if (raiseEvent)
                    {
                        OnResetTimeChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Event fired when the device reset time changes
        /// </summary>
        public event EventHandler ResetTimeChanged;

        /// <summary>
        /// Raise the device reset time changed event
        /// </summary>
        private void OnResetTimeChanged()
        {
            // Timer and socket callbacks arrive on other threads. The event and the device
            // notification always run on the captured dispatcher thread.
            if (m_dispatcher.CheckAccess())
            {
                // A change that arrives after Stop is dropped silently even if it was already
                // queued.
                if (m_isEnabled)
                {
                    // Notify of reset
                    Log.Add(Severity.Info, s_logSource, "'" + m_device.DeviceInfo + "' reset detected");

                    // Notify device that it has reset
                    // This is used to decide if it needs to use its utility client
                    // in case the plot client has previously been used
                    m_device.OnResetTimeChanged();

                    // Raise event for listeners
                    if (ResetTimeChanged != null)
                    {
                        ResetTimeChanged(this, EventArgs.Empty);
                    }
                }
            }
            else if (!m_isDisposed)
            {
                // BeginInvoke does not wait, so the socket thread is never blocked by the UI.
                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnResetTimeChanged));
            }
        }

        /// <summary>
        /// Start the checks
        /// </summary>
        public void Start()
        {
            // A second Start only logs a warning, so the timer and the event handler are never
            // created twice.
            if (!m_isEnabled)
            {
                m_isEnabled = true;

                Log.Add(Severity.Info, s_logSource, "Starting monitoring reset time for '" + m_device.DeviceInfo + "'");

                // First, get a handle to the clients utility socket handler
                m_utilitySocketHandler = m_device.UtilitySocketHandler;
                // Listen before the timer starts, because its first request goes out at once with
                // a due time of 0.
                m_utilitySocketHandler.MessageReceived += m_utilitySocketHandler_MessageReceived;

                // Start a timer that checks immediately and then at each interval
                m_timer = new Timer(m_timer_Elapsed,
                                    null, 
                                    0,
                                    s_checkIntervalMs);
            }
            else
            {
                Log.Add(Severity.Warning, s_logSource, "Reset time for '" + m_device.DeviceInfo + "' already being monitored");
            }
        }

        /// <summary>
        /// Stop the checks
        /// </summary>
        public void Stop()
        {
            // Clear the flag first so that callbacks already in flight see the monitor as off and
            // do not log or raise events.
            m_isEnabled = false;

            Log.Add(Severity.Info, s_logSource, "Stopping monitoring reset time for '" + m_device.DeviceInfo + "'");

            // Stop timer
            if (m_timer != null)
            {
                // Timer.Dispose does not wait for a callback that is already running, so one last
                // request may still be sent.
                m_timer.Dispose();
                m_timer = null;
            }

            // Unhook from events
            if (m_utilitySocketHandler != null)
            {
                // Keeps the handler from holding on to this monitor after it stops.
                m_utilitySocketHandler.MessageReceived -= m_utilitySocketHandler_MessageReceived;
                m_utilitySocketHandler = null;
            }
        }

        /// <summary>
        /// On timer elapsed
        /// </summary>
        /// <param name="state">Optional state data - not used</param>
        private void m_timer_Elapsed(Object state)
        {
            // Stop can null the handler between ticks. This check skips sending once the monitor
            // has stopped.
            OSUtilitySocketHandler utilitySocketHandler = m_utilitySocketHandler;
            if (utilitySocketHandler != null)
            {
                // Ask utility handler to attempt to send a message to remote device
                utilitySocketHandler.SendMessage(new GetResetTimeMessage(),
                                                   m_device.IPEndPoints[string.Empty],
                                                   OnGetTimeSinceLastResetFailed);
            }
        }

        /// <summary>
        /// Utility Socket Handler message handle - this will be a response to the request sent out
        /// in the timer handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_utilitySocketHandler_MessageReceived(object sender, OSUtilityMessageReceivedEventArgs e)
        {
            // All utility messages come through this handler. Anything other than a reset time
            // response is ignored.
            GetResetTimeResponseMessage responseMessage = e.Message as GetResetTimeResponseMessage;

            if (responseMessage != null)
            {
                // Update reset time
                ResetTime = responseMessage.Time;
            }
        }

        /// <summary>
        /// On Get time since last reset timeout
        /// </summary>
        private void OnGetTimeSinceLastResetFailed()
        {
            // Also called from the socket handler's thread, so it is marshalled like
            // OnResetTimeChanged. A timeout after Stop is not logged.
            if (m_dispatcher.CheckAccess())
            {
                if (m_isEnabled)
                {
                    // Notify of timeout because the monitor never returned a response
                    Log.Add(Severity.Error, s_logSource, "Timeout waiting for get reset time response from '" + m_device.DeviceInfo + "'");
                }
            }
            else if (!m_isDisposed)
            {
                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnGetTimeSinceLastResetFailed));
            }
        }
    }
}
