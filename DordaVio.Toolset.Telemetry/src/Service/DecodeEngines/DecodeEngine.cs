using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Represents a telemetry data source that can be polled for streaming data.
    /// </summary>
    /// <remarks>
    /// DecodeEngine is a common base type for decode engines.
    /// It provides common subscription logic and implements IDisposable according to the Microsoft recommended pattern.
    /// </remarks>
    public abstract class DecodeEngine
        : IDisposable
    {
        #region [ Members ]

        // Fields
        private readonly List<IDecodeEngineCallback> m_callbacks = new List<IDecodeEngineCallback>();
        private readonly object m_callbackLock = new object();

        private int m_state;
        private int m_isConnected;

        /// <summary>
        /// The flags are ints because Interlocked has no bool overloads.
        /// </summary>
        private const int s_false = 0;
        private const int s_true = 1;

        private string m_sourceName;
        private string m_connectionMessage;
        private string m_connectionStatusMessage;

        private const string s_source = "DecodeEngine";
        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Initializes a new instance of the <see cref="DecodeEngine"/> class.
        /// </summary>
        /// <param name="source">The configuration source.</param>
        /// <param name="pcPrivateDataSetCache">The data set cache.</param>
        protected DecodeEngine(Source source, PCPrivateDataSetCache pcPrivateDataSetCache)
        {
            // Both arguments are checked before any handler is attached, so a failed construction
            // never leaves this instance hooked to the source's events.
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            if (pcPrivateDataSetCache == null)
                throw new ArgumentNullException(nameof(pcPrivateDataSetCache));

            Source = source;
            Source.IsEnabledChanged += Source_IsEnabledChanged;
            Source.NameChanged += Source_NameChanged;

            PCPrivateDataSetCache = pcPrivateDataSetCache;

        }

        #endregion                

        #region [ Methods ]

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="DecodeEngine"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">True to clean up both managed and unmanaged resources. False to clean up only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // On the finalizer path nothing is done, because the source and the callback list are
            // managed objects that may already have been finalized.
            if (!disposing || IsDisposed)
                return;

            // The flag is set first, so a repeated call returns early and does not unhook twice.
            IsDisposed = true;
            // The source keeps a reference to this engine through these handlers. Unhooking stops
            // it from keeping the engine alive and from forwarding events after disposal.
            Source.IsEnabledChanged -= Source_IsEnabledChanged;
            Source.NameChanged -= Source_NameChanged;

            lock (m_callbackLock)
                m_callbacks.Clear();

        }

        /// <summary>
        /// Shuts down the telemetry decode engine.
        /// </summary>
        public abstract void Shutdown();

        /// <summary>
        /// Refreshes the decode engine configuration.
        /// </summary>
        public void Refresh()
        {
            OnRefresh();
        }

        /// <summary>
        /// Refreshes the decode engine configuration.
        /// </summary>
        protected abstract void OnRefresh();

        /// <summary>
        /// Raises the <see cref="NameChanged"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnNameChanged(EventArgs e)
        {
            NameChanged?.Invoke(this, e);
        }

        void Source_NameChanged(object sender, EventArgs e)
        {
            // The event is raised again with this engine as the sender, not the source.
            OnNameChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Raises the <see cref="IsEnabledChanged"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnIsEnabledChanged(EventArgs e)
        {
            IsEnabledChanged?.Invoke(this, e);
        }

        private void Source_IsEnabledChanged(object sender, EventArgs e)
        {
            OnIsEnabledChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Gets values indicating whether this telemetry data source has been disposed.
        /// </summary>
        protected bool IsDisposed { get; private set; }

        internal Source Source { get; private set; }

        /// <summary>
        /// Gets name of the <see cref="Source"/>
        /// </summary>
        public string Name => Source.Name;

        /// <summary>
        /// Indicates the connection state of the <see cref="DecodeEngine"/>.
        /// </summary>
        public bool IsConnected => Interlocked.CompareExchange(ref m_isConnected, s_false, s_false) == s_true;

        /// <summary>
        /// Determines whether the <see cref="DecodeEngine"/> should run.
        /// </summary>
        public bool IsEnabled
        {
            get { return Source.IsEnabled; }
            // The setter writes through to the source, so the engine holds no enabled flag of its
            // own.
            set { Source.IsEnabled = value; }
        }

        /// <summary>
        ///  Gets the state of the <see cref="DecodeEngineStatus"/>
        /// </summary>
        public DecodeEngineStatus State => (DecodeEngineStatus)Interlocked.CompareExchange(ref m_state, 0, 0);

        /// <summary>
        /// Gets source name of the <see cref="DecodeEngine"/>
        /// </summary>
        public string SourceName => Interlocked.CompareExchange(ref m_sourceName, null, null);

        /// <summary>
        /// Gets the connection message of the <see cref="DecodeEngine"/>
        /// </summary>
        public string ConnectionMessage => Interlocked.CompareExchange(ref m_connectionMessage, null, null);

        /// <summary>
        /// Gets the connection status message of the <see cref="DecodeEngine"/>
        /// </summary>
        public string ConnectionStatusMessage => Interlocked.CompareExchange(ref m_connectionStatusMessage, null, null);

        /// <summary>
        /// Gets <see cref="PCPrivateDataSetCache"/>
        /// </summary>
        protected PCPrivateDataSetCache PCPrivateDataSetCache { get; private set; }

        #endregion

        #region [ Callback Methods ]

        /// <summary>
        /// Occurs when the value of the <see cref="Name"/> property changes.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Occurs when the value of the <see cref="IsEnabled"/> property changes.
        /// </summary>
        public event EventHandler IsEnabledChanged;

        /// <summary>
        /// Subscribes to the telemetry decode engine.
        /// </summary>
        /// <param name="callback">The implementation of the subscription request.</param>
        public void Subscribe(IDecodeEngineCallback callback)
        {
            lock (m_callbackLock)
            {
                // A duplicate is ignored, so each callback gets every notification only once.
                // Contains compares with Equals.
                if (!m_callbacks.Contains(callback))
                    m_callbacks.Add(callback);
                else
                    Trace.WriteLine("Warning: DecodeEngine.Subscribe called multiple times for the same callback.");
            }
        }

        /// <summary>
        /// Unsubscribes to the telemetry decode engine.
        /// </summary>
        /// <param name="callback">The implementation of the subscription request.</param>
        public void Unsubscribe(IDecodeEngineCallback callback)
        {
            lock (m_callbackLock)
            {
                Trace.WriteLineIf(!m_callbacks.Contains(callback), "Warning: DecodeEngine.Unsubscribe called with an unknown callback.");

                // Subscribe rejects duplicates, so one Remove takes the callback out completely.
                // An unknown callback leaves the list unchanged.
                m_callbacks.Remove(callback);
            }
        }

        /// <summary>
        /// Gets a collection of callbacks of a particular type.
        /// </summary>
        /// <typeparam name="T">The interface type of the requested callbacks.</typeparam>
        protected IEnumerable<T> GetCallbacks<T>() where T : IDecodeEngineCallback
        {
            // A copy is returned so that callbacks run after the lock is released. A subscriber
            // may then call Subscribe or Unsubscribe from inside a notification without changing
            // the list being iterated. OfType also skips null entries, so a null callback that was
            // subscribed is never notified.
            lock (m_callbackLock)
                return new List<T>(m_callbacks.OfType<T>());
        }

        /// <summary>
        /// Sets the <see cref="IsConnected"/> flag to <c>True</c> and notifies subscribers that a connection has been made.
        /// </summary>
        protected void OnConnected()
        {
            // The flag is set before subscribers are notified, so a callback that reads
            // IsConnected sees the new value. The update methods below follow the same order.
            Interlocked.Exchange(ref m_isConnected, s_true);

            foreach (IDecodeEngineCallback subscriber in GetCallbacks<IDecodeEngineCallback>())
                subscriber.OnConnected(this);
        }

        /// <summary>
        /// Sets the <see cref="IsConnected"/> flag to <c>False</c> and notifies subscribers that a connection has been severed.
        /// </summary>
        protected void OnDisconnected()
        {
            Interlocked.Exchange(ref m_isConnected, s_false);

            foreach (IDecodeEngineCallback subscriber in GetCallbacks<IDecodeEngineCallback>())
                subscriber.OnDisconnected(this);
        }

        /// <summary>
        /// Updates the state for the <see cref="DecodeEngine"/>
        /// </summary>
        /// <param name="state">The new state.</param>
        protected void UpdateState(DecodeEngineStatus state)
        {
            Interlocked.Exchange(ref m_state, (int)state);

            foreach (IDecodeEngineCallback subscriber in GetCallbacks<IDecodeEngineCallback>())
                subscriber.OnStateChanged(this);
        }

        /// <summary>
        /// Updates the source name for the <see cref="DecodeEngine"/>
        /// </summary>
        /// <param name="name">The new source name.</param>
        protected void UpdateSourceName(string name)
        {
            Interlocked.Exchange(ref m_sourceName, name);

            foreach (IDecodeEngineCallback subscriber in GetCallbacks<IDecodeEngineCallback>())
                subscriber.OnSourceNameChanged(this);

            // Subscribers are notified before the derived-class hook runs.
            OnSourceNameChanged();
        }

        /// <summary>
        /// Called after the source name has been updated.
        /// </summary>
        protected virtual void OnSourceNameChanged()
        {

        }

        /// <summary>
        /// Updates the connection message for the <see cref="DecodeEngine"/>
        /// </summary>
        /// <param name="message">The new connection message.</param>
        protected void UpdateConnectionMessage(string message)
        {
            Interlocked.Exchange(ref m_connectionMessage, message);

            foreach (IDecodeEngineCallback subscriber in GetCallbacks<IDecodeEngineCallback>())
                subscriber.OnConnectionMessageChanged(this);

            OnConnectionMessageChanged();
        }

        /// <summary>
        /// Called after the connection message has been updated.
        /// </summary>
        protected virtual void OnConnectionMessageChanged()
        {

        }

        /// <summary>
        /// Updates the connection status message for the <see cref="DecodeEngine"/>
        /// </summary>
        /// <param name="message">The new connection status message.</param>
        protected void UpdateConnectionStatusMessage(string message)
        {
            Interlocked.Exchange(ref m_connectionStatusMessage, message);

            foreach (IDecodeEngineCallback subscriber in GetCallbacks<IDecodeEngineCallback>())
                subscriber.OnConnectionStatusMessageChanged(this);
        }

        #endregion
    }
}
