using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using DordaVio.DataAccess;
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.Telemetry.Service;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    /// <summary>
    /// A view-model for the telemetry server.
    /// </summary>
    internal sealed class ToolsetClientsViewModel : TelemetryViewModel, ITelemetryServiceCallback
    {
        private TelemetryService m_telemetryService;
        private TelemetryServiceStatus m_serverStatus;
        private int m_toolsetClientCount;
        private int m_dataAnalysisClientCount;

        private bool m_isDisposed;

        // Note: This field is required as telemetry service callbacks may be sent on a thread that is not associated
        // with the UI thread. In these cases we must ensure that we update viewmodel properties on the UI thread or
        // we will not be able to raise the property changed event.
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Constructs a new instance of the <see cref="ToolsetClientsViewModel"/> class.
        /// </summary>
        /// <param name="telemetryService">The <see cref="TelemetryService"/> object.</param>
        public ToolsetClientsViewModel( TelemetryService telemetryService )
        {
            // Callbacks are subscribed below and dereference the service, so a null argument is
            // rejected before any wiring happens.
            if( telemetryService == null )
                throw new ArgumentNullException( "telemetryService" );

            Name = WatchResources.TelemetryServer;
            // The override below always returns true and ignores writes, so this assignment only
            // reaches the base class's setter logic.
            base.IsEnabled = true;

            m_telemetryService = telemetryService;
            telemetryService.StatusChanged += telemetryService_StatusChanged;
            // Subscribing before reading the initial counts means a change arriving in between is
            // still delivered afterwards through the dispatcher.
            telemetryService.Subscribe( this );

            // Set the initial value.
            UpdateConnectionsCount(
                telemetryService.ToolsetClients.Count(),
                telemetryService.DataAnalysisClients.Count() );

            // Only ServerStatus is seeded here; HasErrors stays unset until the first
            // StatusChanged event arrives.
            UpdateServerStatus();
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="ToolsetClientsViewModel"/> or optionally
        /// releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
        /// resources.
        /// </param>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                // The service reference is cleared after unsubscribing, so a second Dispose call
                // skips the unsubscribe instead of repeating it.
                if( m_telemetryService != null )
                {
                    m_telemetryService.Unsubscribe( this );
                    m_telemetryService.StatusChanged -= telemetryService_StatusChanged;
                    m_telemetryService = null;
                }

                // Counts queued through the dispatcher before disposal may still run; this flag
                // makes UpdateConnectionsCount ignore them.
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Gets the number of clients that we are connected to.
        /// </summary>
        public int ToolsetClientCount
        {
            get { return m_toolsetClientCount; }
            private set
            {
                // Skipping equal values keeps bindings from refreshing when a connection callback
                // reports unchanged counts.
                if( m_toolsetClientCount != value )
                {
                    m_toolsetClientCount = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "ToolsetClientCount" ) );
                }
            }
        }

        /// <summary>
        /// Gets the number of clients that we are connected to.
        /// </summary>
        public int DataAnalysisClientCount
        {
            get { return m_dataAnalysisClientCount; }
            set
            {
                if( m_dataAnalysisClientCount != value )
                {
                    m_dataAnalysisClientCount = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "DataAnalysisClientCount" ) );
                }
            }
        }

        /// <summary>
        /// Gets the tool server status for this object.
        /// </summary>
        public TelemetryServiceStatus ServerStatus
        {
            get { return m_serverStatus; }
            private set
            {
                if( m_serverStatus != value )
                {
                    m_serverStatus = value;
                    // The typed event is raised before PropertyChanged, so ServerStatusChanged
                    // listeners see the new value first.
                    OnServerStatusChanged( EventArgs.Empty );
                    OnPropertyChanged( new PropertyChangedEventArgs( "ServerStatus" ) );
                }
            }
        }

        /// <summary>
        /// Notifies listeners when the <see cref="ServerStatus"/> property value changes.
        /// </summary>
        public event EventHandler ServerStatusChanged;

        /// <summary>
        /// Gets the value indicating whether this view-model is enabled.
        /// </summary>
        [HideIsEnabledCheckBox]
        public override bool IsEnabled
        {
            // The server entry cannot be turned off; writes are discarded and the check box is
            // hidden by the attribute above.
            get { return true; }
            set { }
        }

        /// <summary>
        /// Raises the <see cref="ServerStatusChanged"/> event.
        /// </summary>
        /// <param name="args">The arguments to use when raising the event.</param>
        private void OnServerStatusChanged( EventArgs args )
        {
            if( ServerStatusChanged != null )
                ServerStatusChanged( this, args );
        }

        /// <summary>
        /// Handles <see cref="TelemetryService.StatusChanged"/> events.
        /// </summary>
        /// <param name="sender">The event sender. This argument is ignored.</param>
        /// <param name="e">The event arguments. This argument is ignored.</param>
        private void telemetryService_StatusChanged( object sender, EventArgs e )
        {
            UpdateServerStatus();
            // StatusChanged is handled on the raising thread without the dispatcher, so this
            // assumes the service raises it on the UI thread.
            HasErrors = m_telemetryService.Status == TelemetryServiceStatus.FailedToStart;
        }

        /// <summary>
        /// Updates the connection count information.
        /// </summary>
        /// <param name="toolsetClientCount">The number of toolset clients.</param>
        /// <param name="dataAnalysisClientCount">The number of data analysis clients.</param>
        private void UpdateConnectionsCount( Int32 toolsetClientCount, Int32 dataAnalysisClientCount )
        {
            // Runs from dispatcher queue items that may execute after Dispose has already detached
            // the service.
            if( !m_isDisposed )
            {
                ToolsetClientCount = toolsetClientCount;
                DataAnalysisClientCount = dataAnalysisClientCount;

                // The message shows the sum of both kinds, e.g. 3 toolset clients and 2 analysis
                // clients give 5. DefaultThreadCurrentCulture can be null, in which case
                // formatting falls back to the current culture.
                ConnectionInformation = String.Format(
                    CultureInfo.DefaultThreadCurrentCulture,
                    WatchResources.ClientCount,
                    toolsetClientCount + dataAnalysisClientCount );
            }
        }

        /// <summary>
        /// Updates the <see cref="ServerStatus"/> value.
        /// </summary>
        private void UpdateServerStatus()
        {
            ServerStatus = m_telemetryService.Status;
        }

        #region ITelemetryServiceCallback

        /// <see cref="ITelemetryServiceCallback.ConnectionsChanged"/>
        void ITelemetryServiceCallback.
            ConnectionsChanged( TelemetryService telemetryService )
        {
            if( telemetryService == null )
                throw new ArgumentNullException( "telemetryService" );

            // The counts are taken here on the callback's thread so the queued update uses a
            // snapshot rather than enumerating the service later from the UI thread.
            Int32 toolsetClientCount = telemetryService.ToolsetClients.Count();
            Int32 dataAnalysisClientCount = telemetryService.DataAnalysisClients.Count();

            // BeginInvoke queues without waiting, so the service thread is never blocked by the UI
            // thread.
            m_dispatcher.BeginInvoke( new Action( () => UpdateConnectionsCount( toolsetClientCount, dataAnalysisClientCount ) ) );
        }

        #endregion
    }
}
