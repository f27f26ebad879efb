using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using DordaVio.Toolset.Shell.Watch.Interfaces;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    /// <summary>
    /// A view-model for the telemetry server.
    /// </summary>
    internal abstract class TelemetrySourceViewModel<TDecodeEngine>
        : TelemetryViewModel, ITelemetrySourceViewModel, IDecodeEngineCallback
        where TDecodeEngine : DecodeEngine
    {
        private Boolean m_isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="TelemetrySourceViewModel{T}"/> class.
        /// </summary>
        /// <param name="engine">The data decode engine.</param>
        protected TelemetrySourceViewModel( TDecodeEngine engine )
        {
            // The engine is used for every property and event, so a null engine would fail on
            // first access.
            if( engine == null )
                throw new ArgumentNullException( "engine" );

            // Captured on the constructing thread, which must be the UI thread; every engine
            // callback is marshalled back to it.
            this.Dispatcher = Dispatcher.CurrentDispatcher;
            this.Decoder = engine;
            this.Name = engine.Name;

            this.Decoder.IsEnabledChanged += this.Decoder_IsEnabledChanged;
            this.Decoder.NameChanged += this.Decoder_NameChanged;

            // Subscribing before the initial updates lets changes made between now and the first
            // read arrive later through the dispatcher.
            this.Decoder.Subscribe( this );
            this.ReconnectCommand = new ParameterlessCommand( this.OnReconnect );

            // Get initial values into the UI.
            UpdateConnectionInformation();
            // HasErrors is seeded here, but StateChanged is not raised for the initial state.
            UpdateState();
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="TelemetrySourceViewModel{T}"/> or optionally
        /// releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
        /// resources.
        /// </param>
        protected override void Dispose( Boolean disposing )
        {
            if( disposing )
            {
                // Decoder is never null here because the constructor rejects null, so no check is
                // needed. Disposing twice would unsubscribe twice.
                this.Decoder.IsEnabledChanged -= this.Decoder_IsEnabledChanged;
                this.Decoder.NameChanged -= this.Decoder_NameChanged;
                this.Decoder.Unsubscribe( this );

                // Callbacks already queued on the dispatcher may run after this point; the update
                // methods check this flag and do nothing.
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Gets the value indicating whether this view-model is enabled.
        /// </summary>
        public override Boolean IsEnabled
        {
            // Enabled state lives only in the engine; this view-model stores no copy of its own.
            get { return this.Decoder.IsEnabled; }
            set { this.Decoder.IsEnabled = value; }
        }

        /// <summary>
        /// Gets the <see cref="ParameterlessCommand"/> used to re-establish a connection to the server.
        /// </summary>
        public ParameterlessCommand ReconnectCommand { get; private set; }

        /// <summary>
        /// Refreshes the underlying decode engine's connection information.
        /// </summary>
        private void OnReconnect()
        {
            this.Decoder.Refresh();
        }

        #region ITelemetrySourceViewModel

        /// <summary>
        /// Gets a name which identifies the telemetry source.
        /// </summary>
        public String SourceName
        {
            get { return this.Decoder.SourceName; }
        }

        /// <summary>
        /// Gets a message which describes the connection status.
        /// </summary>
        public String ConnectionStatusMessage
        {
            get { return this.Decoder.ConnectionStatusMessage; }
        }

        /// <summary>
        /// Gets a value indicating the current state of the decode engine.
        /// </summary>
        public DecodeEngineStatus State
        {
            get { return this.Decoder.State; }
        }

        /// <summary>
        /// Notifies listeners when the <see cref="State"/> property value changes.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// Raises the <see cref="StateChanged"/> event.
        /// </summary>
        /// <param name="args">
        /// An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        protected virtual void OnStateChanged( EventArgs args )
        {
            if( this.StateChanged != null )
                this.StateChanged( this, args );
        }

        /// <summary>
        /// Gets the <see cref="DecodeEngine"/> wrapped by this view-model.
        /// </summary>
        public DecodeEngine DecodeEngine
        {
            get { return this.Decoder; }
        }

        /// <summary>
        /// Gets the <see cref="DecodeEngine"/> wrapped by this view-model.
        /// </summary>
        protected TDecodeEngine Decoder { get; private set; }

        /// <summary>
        /// Gets the <see cref="Dispatcher"/> for this view-model.
        /// </summary>
        protected Dispatcher Dispatcher { get; private set; }

        #endregion
        #region Event Handlers

        /// <summary>
        /// Raises the view-model's generic <see cref="TelemetryViewModel.IsEnabledChanged"/> event when the decode
        /// engine's specific <see cref="DecodeEngine.IsEnabledChanged"/> event is raised. Note that this scheme
        /// allows for either type of event to be unsubscribed from independently of the other.
        /// </summary>
        /// <param name="sender">The event sender. This argument is ignored.</param>
        /// <param name="e">The event arguments. This argument is ignored.</param>
        private void Decoder_IsEnabledChanged( Object sender, EventArgs e )
        {
            this.OnIsEnabledChanged();
        }

        /// <summary>
        /// Updates the view-model's <see cref="TelemetryViewModel.Name"/> property when the decode engine raises its
        /// <see cref="DecodeEngine.NameChanged"/> event.
        /// </summary>
        /// <param name="sender">The event sender. This argument is ignored.</param>
        /// <param name="e">The event arguments. This argument is ignored.</param>
        private void Decoder_NameChanged( Object sender, EventArgs e )
        {
            this.Name = this.Decoder.Name;
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Updates the <see cref="TelemetryViewModel.HasErrors"/> value.
        /// </summary>
        private void UpdateState()
        {
            switch( this.Decoder.State )
            {
                case DecodeEngineStatus.Disabled:
                case DecodeEngineStatus.Inactive:
                // A warning counts as healthy, so only an error marks the source as having
                // errors.
                case DecodeEngineStatus.Active:
                case DecodeEngineStatus.Warning:
                    this.HasErrors = false;
                    break;

                case DecodeEngineStatus.Error:
                case DecodeEngineStatus.FatalError:
                    this.HasErrors = true;
                    break;

                default:
                    // A new DecodeEngineStatus member must be added to one of the groups above, or
                    // state updates will throw on the UI thread.
                    throw new UnexpectedEnumValueException( "State", (Int32)this.Decoder.State, typeof( DecodeEngineStatus ) );
            }
        }

        /// <summary>
        /// Updates the control to reflect the current state of the decode engine.
        /// </summary>
        private void UpdateStateAndNotify()
        {
            if( !m_isDisposed )
            {
                this.UpdateState();
                // HasErrors is updated before StateChanged fires, so listeners reading it see the
                // new value.
                OnStateChanged( EventArgs.Empty );
            }
        }

        /// <summary>
        /// Updates the view-model's <see cref="SourceName"/> property's UI binding.
        /// </summary>
        private void UpdateSourceName()
        {
            if( !m_isDisposed )
                OnPropertyChanged( new PropertyChangedEventArgs( "SourceName" ) );
        }

        /// <summary>
        /// Updates the <see cref="TelemetryViewModel.ConnectionInformation"/> value.
        /// </summary>
        private void UpdateConnectionInformation()
        {
            if( !m_isDisposed )
            {
                // The shown text combines the connection message with the status message, so
                // either callback must rebuild it.
                ConnectionInformation = String.Format(
                    CultureInfo.CurrentCulture,
                    WatchResources.ConnectionInformationFormatString,
                    this.Decoder.ConnectionMessage,
                    this.Decoder.ConnectionStatusMessage );
            }
        }

        /// <summary>
        /// Updates the view-model's <see cref="ConnectionStatusMessage"/> property's UI binding.
        /// </summary>
        private void UpdateConnectionStatusMessage()
        {
            if( !m_isDisposed )
            {
                this.UpdateConnectionInformation();
                OnPropertyChanged( new PropertyChangedEventArgs( "ConnectionStatusMessage" ) );
            }
        }

        /// <summary>
        /// Called from the base constructor, so overrides run before the derived constructor body
        /// and must not rely on its fields.
        /// </summary>
        protected virtual void UpdateConnectionStatus() { }

        #endregion
        #region IDecodeEngineCallback

        void IDecodeEngineCallback.OnConnected( DecodeEngine engine )
        {
            // Engine callbacks may arrive on any thread, so each one only queues the matching
            // update on the UI dispatcher.
            this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( this.UpdateConnectionStatus ) );
        }

        void IDecodeEngineCallback.OnDisconnected( DecodeEngine engine )
        {
            this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( this.UpdateConnectionStatus ) );
        }

        void IDecodeEngineCallback.OnStateChanged( DecodeEngine engine )
        {
            this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( this.UpdateStateAndNotify ) );
        }

        void IDecodeEngineCallback.OnSourceNameChanged( DecodeEngine engine )
        {
            this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( this.UpdateSourceName ) );
        }

        void IDecodeEngineCallback.OnConnectionMessageChanged( DecodeEngine engine )
        {
            this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( this.UpdateConnectionInformation ) );
        }

        void IDecodeEngineCallback.OnConnectionStatusMessageChanged( DecodeEngine engine )
        {
            this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( this.UpdateConnectionStatusMessage ) );
        }

        #endregion
    }
}
