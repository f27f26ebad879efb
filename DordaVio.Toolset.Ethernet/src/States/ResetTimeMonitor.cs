using System;
using System.Windows.Threading;
using System.Threading;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// Polls the primary device every 2 s for its last reset time and raises ResetTimeChanged on
    /// the creating thread's dispatcher whenever that time changes after the first reading.
    /// </summary>
    internal sealed class ResetTimeMonitor : IDisposable
    {
        /// <summary>
        /// This class's Log.Add source.
        /// </summary>
        private const string s_logSource = "ResetTimeMonitor";

        /// <summary>
        /// Interval in milliseconds that the time since last reset should be fetched.
        /// </summary>
        private const int s_checkIntervalMs = 2000;

        /// <summary>
        /// Device dispatcher (device is used for data offloading).
        /// </summary>
        private Dispatcher m_dispatcher;

        /// <summary>
        /// Device whose device being monitored for restarts.
        /// </summary>
        private EthernetDevice m_device;

        /// <summary>
        /// The utility socket handler. Only non-null when monitoring.
        /// </summary>
        private OSUtilitySocketHandler m_utilitySocketHandler;

        /// <summary>
        /// Flag to set when monitoring should operate.
        /// </summary>
        private bool m_isEnabled;

        /// <summary>
        /// Timer to monitor resets with.
        /// </summary>
        private System.Threading.Timer m_timer;

        /// <summary>
        /// Flag to set when disposed.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Device's internal time since last reset.
        /// </summary>
        private DateTime m_resetTime = DateTime.MaxValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="ResetTimeMonitor"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        public ResetTimeMonitor(EthernetDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");

            m_device = device;
            // Must be constructed on the thread whose dispatcher should receive events; the
            // current dispatcher is captured here.
            m_dispatcher = Dispatcher.CurrentDispatcher;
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
        /// <param name="isDisposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Stop runs before the disposed flag is set; off-thread callbacks then skip
                // marshalling.
                Stop();
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Gets or sets the reset time.
        /// </summary>
        /// <value>The reset time.</value>
        public DateTime ResetTime
        {
            get { return m_resetTime; }
            private set
            {
                // DateTime.MaxValue marks that no reading has arrived yet; the first real reading
                // only records the time and raises no event.
                if (value != m_resetTime)
                {
                    bool resetTimeSet = m_resetTime != DateTime.MaxValue;
                    m_resetTime = value;

                    // Raise event if not the first reset time
                    if (resetTimeSet)
                        OnResetTimeChanged();
                }
            }
        }

        /// <summary>
        /// Occurs when reset time changes.
        /// </summary>
        public event EventHandler ResetTimeChanged;

        /// <summary>
        /// This ensures the device is appropriately updated with the new restart time
        /// before callers are notified about it.
        /// </summary>
        void OnResetTimeChanged()
        {
            // Event work is moved onto the dispatcher thread; once there, nothing happens if
            // monitoring has stopped meanwhile.
            if (m_dispatcher.CheckAccess())
            {
                if (m_isEnabled)
                {
                    Log.Add(Severity.Debug, s_logSource, "'" + m_device.Key + "' reset detected");
                    // The device is updated before subscribers are told, so handlers see the new
                    // restart state.
                    m_device.OnResetTimeChanged();

                    if (ResetTimeChanged != null)
                        ResetTimeChanged(this, System.EventArgs.Empty);
                }
            }
            else
            {
                // Check the device hasn't been disposed of since the routine executed
                if (!m_isDisposed)
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnResetTimeChanged));
            }
        }

        /// <summary>
        /// Starts this instance's monitoring of restart.
        /// </summary>
        public void Start()
        {
            // A second Start while running only logs, so it does not add a duplicate handler or
            // timer.
            if (!m_isEnabled)
            {
                m_isEnabled = true;

                // ResetTime is not reset here, so after a restart of monitoring a changed time
                // still raises an event.
                Log.Add(Severity.Debug, s_logSource, "Starting monitoring reset time for '" + m_device.Key + "'");

                // Store the handler as the device might terminate monitoring
                m_utilitySocketHandler = m_device.UtilitySocketHandler;

                // Monitor for utility messages
                m_utilitySocketHandler.MessageReceived += m_utilitySocketHandler_MessageReceived;

                // Create the timer
                m_timer = new Timer(m_timer_Elapsed, null, 0, s_checkIntervalMs);
            }
            else
                Log.Add(Severity.Informational, s_logSource, "Reset time for '" + m_device.Key + "' already being monitored");
        }

        /// <summary>
        /// Stops this instance's monitoring of reset time and any timers.
        /// </summary>
        public void Stop()
        {
            // The flag is cleared first, so callbacks already queued see that monitoring is off.
            m_isEnabled = false;
            Log.Add(Severity.Debug, s_logSource, "Stopping monitoring reset time for '" + m_device.Key + "'");

            // Stop is safe to call repeatedly and before Start; each resource is checked for null.
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }

            // This unsubscribes from the stored handler, not the device's current one, which may
            // have changed.
            if (m_utilitySocketHandler != null)
            {
                m_utilitySocketHandler.MessageReceived -= m_utilitySocketHandler_MessageReceived;
                m_utilitySocketHandler = null;
            }
        }

        /// <summary>
        /// Handles timer elapsed, executed from separate thread.
        /// </summary>
        /// <param name="state">State object.</param>
        private void m_timer_Elapsed(object state)
        {
            // NOTE: Executes on separate thread, so can't reference device stuff directly
            OSUtilitySocketHandler utilitySocketHandler = m_utilitySocketHandler;
            if (utilitySocketHandler != null)
                utilitySocketHandler.SendMessage(new GetResetTimeMessage(), m_device.IPEndPoints[string.Empty], OnGetTimeSinceLastResetFailed);
        }

        /// <summary>
        /// Util messages received events.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">E <see cref="Qualefen.Chp.Communication.OSUtilityMessageReceivedEventArgs"/> instance containing the event data.</param>
        /// <remarks>This function runs on the UI thread.</remarks>
        private void m_utilitySocketHandler_MessageReceived(object sender, OSUtilityMessageReceivedEventArgs e)
        {
            // Other utility message types on the same socket are ignored.
            GetResetTimeResponseMessage resetTimeMessage = e.Message as GetResetTimeResponseMessage;
            if (resetTimeMessage != null)
                ResetTime = resetTimeMessage.Time;
        }

        /// <summary>
        /// Called when timeout waiting for response to get time since last reset.
        /// </summary>
        /// <remarks>May be called from different threads.</remarks>
        private void OnGetTimeSinceLastResetFailed()
        {
            // A timeout only logs a warning; polling continues on the next timer tick.
            if (m_dispatcher.CheckAccess())
            {
                if (m_isEnabled)
                {
                    Log.Add(Severity.Warning, s_logSource, "Timeout waiting for get reset time response from '" + m_device.Key + "'");
                }
            }
            else
            {
                // Check the device hasn't been disposed of since the routine executed
                if (!m_isDisposed)
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnGetTimeSinceLastResetFailed));
            }
        }
    }
}
