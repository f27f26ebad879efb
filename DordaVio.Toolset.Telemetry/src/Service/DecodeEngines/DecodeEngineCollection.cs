/*
 * Keeps the live set of decode engines for the telemetry service. It builds one engine per
 * configured telemetry source and also holds engines handed in for remote, connected-PC and dummy
 * radios. The constructor builds engines for the existing sources, then subscribes to the sources
 * collection so that later adds and removes create or dispose the matching engines. Every add,
 * remove or engine rename ends in OnCollectionChanged, which raises CollectionChanged on the
 * dispatcher captured at construction. The engine list is guarded by a lock, readers get
 * snapshots, and engine disposal and event raising happen outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Threading;

using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Decode engine collection class.
    /// </summary>
    public sealed class DecodeEngineCollection : IEnumerable<DecodeEngine>, INotifyCollectionChanged, IDisposable
    {
        #region Private fields

        /// <summary>
        /// Dispatcher of the constructing thread; notifications are marshalled onto it, so
        /// CollectionChanged handlers run on that thread.
        /// </summary>
        private readonly Dispatcher m_dispatcher;
        private readonly TelemetryService m_telemetryService;
        private readonly TelemetryOptions m_telemetryOptions;
        private readonly PCPrivateDataSetCache m_pcPrivateDataSetCache;
        private readonly IChannelDatabase m_channelDatabase;
        private readonly OffloadOptions m_offloadOptions;
        /// <summary>
        /// Set only by Dispose(true); once true, OnCollectionChanged stops raising events.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Holds engines built from sources as well as those added through the internal Add
        /// methods; every read and write goes through m_decodeEnginesLock.
        /// </summary>
        private readonly List<DecodeEngine> m_decodeEngines = new List<DecodeEngine>();
        private readonly object m_decodeEnginesLock = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// The Add notification raised while building the initial engines reaches no one, because
        /// nothing can have subscribed to CollectionChanged before the constructor returns.
        /// </summary>
        internal DecodeEngineCollection(TelemetryService telemetryService, TelemetryOptions telemetryOptions, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase,
            OffloadOptions offloadOptions)
        {
            m_dispatcher = Dispatcher.CurrentDispatcher;
            m_telemetryService = telemetryService;
            m_telemetryOptions = telemetryOptions;
            m_pcPrivateDataSetCache = pcPrivateDataSetCache;
            m_channelDatabase = channelDatabase;
            m_offloadOptions = offloadOptions;

            // Create decode engines from sources.
            AddDecodeEngines(m_telemetryOptions.Sources.Select(source => CreateDecodeEngineFromSource(source)).ToList());

            // Setup event handlers.
            m_telemetryOptions.Sources.CollectionChanged += m_telemetryOptions_Sources_CollectionChanged;
        }

        #endregion

        #region Destructor and Dispose method

        /// <summary>
        /// Destructor method.
        /// </summary>
        ~DecodeEngineCollection()
        {
            // Passes false, which does nothing, so engines and the sources subscription are
            // released only by an explicit Dispose.
            Dispose(false);
        }

        /// <summary>
        /// Dispose method to release any managed and unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method to release any managed and unmanaged resources.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                List<DecodeEngine> decodeEngines;

                lock (m_decodeEnginesLock)
                {
                    // Remove event handlers.
                    foreach (DecodeEngine engine in m_decodeEngines)
                    {
                        // Unhooked first so that renames during teardown no longer raise Replace
                        // notifications.
                        engine.NameChanged -= engine_NameChanged;
                    }

                    // Store list of decode engines, then remove from collection.
                    decodeEngines = new List<DecodeEngine>(m_decodeEngines);
                    // The list is copied and cleared under the lock so that each engine's Dispose
                    // runs after the lock is released; no Remove notification is raised for these
                    // engines.
                    m_decodeEngines.Clear();
                }

                // Dispose decode engines.
                foreach (DecodeEngine decodeEngine in decodeEngines)
                {
                    decodeEngine.Dispose();
                }

                // Clear event handlers.
                m_telemetryOptions.Sources.CollectionChanged -= m_telemetryOptions_Sources_CollectionChanged;

                // A second Dispose finds the list empty and only repeats the unsubscription.
                m_isDisposed = true;
            }
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// These engines come from the caller rather than from sources; the whole batch is raised
        /// as one Add notification.
        /// </summary>
        internal void AddRemoteRadios(IEnumerable<RemoteRadioDecodeEngine> engines)
        {
            AddDecodeEngines(engines.Cast<DecodeEngine>().ToList());
        }

        /// <summary>
        /// Besides removing them, this disposes each engine passed in.
        /// </summary>
        internal void RemoveRemoteRadios(IEnumerable<RemoteRadioDecodeEngine> engines)
        {
            RemoveDecodeEngines(engines.Cast<DecodeEngine>().ToList());
        }

        /// <summary>
        /// Wraps the single engine in a one-element list so it goes through the shared add path.
        /// </summary>
        internal void AddConnectedPCRadio(ConnectedPCDecodeEngine engine)
        {
            AddDecodeEngines(new[] { engine }.Cast<DecodeEngine>().ToList());
        }

        internal void RemoveConnectedPCRadio(ConnectedPCDecodeEngine engine)
        {
            // The engine is disposed after the Remove notification.
            RemoveDecodeEngines(new[] { engine }.Cast<DecodeEngine>().ToList());
        }

        internal void AddDummyRadio(DummyDecodeEngine engine)
        {
            AddDecodeEngines(new[] { engine }.Cast<DecodeEngine>().ToList());
        }

        internal void RemoveDummyRadio(DummyDecodeEngine engine)
        {
            RemoveDecodeEngines(new[] { engine }.Cast<DecodeEngine>().ToList());
        }
        #endregion

        #region Internal properties

        /// <summary>
        /// Returns a snapshot of RadioDecodeEngine instances whose IsRemoteCompatible is true;
        /// engines of other types are dropped by OfType.
        /// </summary>
        internal List<RadioDecodeEngine> GetRemoteCompatibleRadios()
        {
            lock (m_decodeEnginesLock)
            {
                return m_decodeEngines.OfType<RadioDecodeEngine>().Where(engine => engine.IsRemoteCompatible)
                    .ToList();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Maps each SourceType to its engine class, casting the source to the matching concrete
        /// type and passing the shared cache, database and options. An unlisted type throws, which
        /// aborts construction or propagates to whoever changed the sources.
        /// </summary>
        private DecodeEngine CreateDecodeEngineFromSource(Source source)
        {
            switch (source.SourceType)
            {
                case SourceType.P192SRadio:
                    return new P192SSerialDecodeEngine((P192SSerialRadio)source, m_pcPrivateDataSetCache, m_channelDatabase,
                        m_offloadOptions, m_telemetryOptions, m_telemetryService);
                case SourceType.P900Radio:
                    return new P900SerialDecodeEngine((P900SerialRadio)source, m_pcPrivateDataSetCache, m_channelDatabase,
                        m_offloadOptions, m_telemetryOptions, m_telemetryService);
                case SourceType.CustomSerialRadio:
                    return new CustomSerialDecodeEngine((CustomSerialRadio)source, m_pcPrivateDataSetCache, m_channelDatabase,
                        m_offloadOptions, m_telemetryOptions, m_telemetryService);
                case SourceType.CustomEthernetRadio:
                    return new CustomEthernetDecodeEngine((CustomEthernetRadio)source, m_pcPrivateDataSetCache, m_channelDatabase,
                        m_offloadOptions, m_telemetryOptions, m_telemetryService);
                case SourceType.UdpEthernetRadio:
                    return new UdpEthernetDecodeEngine((UdpEthernetRadio)source, m_pcPrivateDataSetCache, m_channelDatabase,
                        m_offloadOptions, m_telemetryOptions, m_telemetryService);
                case SourceType.ToolsetServer:
                    // Only this engine type is given a reference to the collection itself.
                    return new ToolsetServerDecodeEngine((ToolsetServerSource)source, m_pcPrivateDataSetCache, m_channelDatabase,
                        m_offloadOptions, m_telemetryOptions, m_telemetryService, this);
                case SourceType.GsmSerialRadio:
                    return new GsmSerialRadioDecodeEngine((GsmSerialRadio)source, m_pcPrivateDataSetCache, m_channelDatabase,
                        m_offloadOptions, m_telemetryOptions, m_telemetryService);
                default:
                    throw new UnexpectedEnumValueException("SourceType", (int)source.SourceType, typeof(SourceType));
            }
        }

        private void AddDecodeEngines(List<DecodeEngine> engines)
        {
            lock (m_decodeEnginesLock)
            {
                // Duplicates are not checked, so an engine added twice appears twice.
                m_decodeEngines.AddRange(engines);
            }

            // Add event handlers.
            foreach (DecodeEngine engine in engines)
            {
                // Subscribed after the engine is in the list, outside the lock.
                engine.NameChanged += engine_NameChanged;
            }

            // One notification carries the whole batch; an empty batch still raises an Add event
            // with no items.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, engines));
        }

        private void RemoveDecodeEngines(List<DecodeEngine> engines)
        {
            lock (m_decodeEnginesLock)
            {
                // Clear event handlers.
                foreach (DecodeEngine engine in engines)
                {
                    engine.NameChanged -= engine_NameChanged;

                    // Removes only the first occurrence; an engine not in the list is ignored, yet
                    // it is still disposed below.
                    m_decodeEngines.Remove(engine);
                }
            }

            // Listeners are notified before disposal, so they see the removed engines still alive.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, engines));

            foreach (DecodeEngine engine in engines)
            {
                engine.Dispose();
            }
        }

        /// <summary>
        /// Removals are handled before additions, so a replaced source has its old engine disposed
        /// before the new one is created.
        /// </summary>
        private void m_telemetryOptions_Sources_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Check for removing items from collection.
            if (e.OldItems != null)
            {
                // Loop through removing decode engines.
                List<DecodeEngine> removingEngines = new List<DecodeEngine>();

                lock (m_decodeEnginesLock)
                {
                    foreach (Source source in e.OldItems)
                    {
                        // Finds the first engine whose Source equals the removed source; sources
                        // with no matching engine are skipped.
                        DecodeEngine engine = m_decodeEngines.Find(item => item.Source == source);

                        if (engine != null)
                        {
                            removingEngines.Add(engine);
                        }
                    }
                }

                // Called after the lock is released, since RemoveDecodeEngines takes the lock
                // itself and then raises events and disposes engines.
                RemoveDecodeEngines(removingEngines);
            }

            // Check for adding items to collection.
            if (e.NewItems != null)
            {
                // Loop through adding decode engines.
                List<DecodeEngine> addingEngines = new List<DecodeEngine>();

                foreach (Source source in e.NewItems)
                {
                    // If any source has an unlisted type, the throw leaves none of this batch
                    // added.
                    addingEngines.Add(CreateDecodeEngineFromSource(source));
                }

                AddDecodeEngines(addingEngines);
            }
        }

        private void engine_NameChanged(object sender, EventArgs e)
        {
            DecodeEngine engine = (DecodeEngine)sender;

            // Passing the same engine as new and old item signals a changed item, so bound views
            // can refresh its name without a change in membership.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, engine,
                engine));
        }

        #endregion

        #region IEnumerable<DecodeEngine> Members

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An IEnumerator object that can be used to iterate through collection.</returns>
        public IEnumerator<DecodeEngine> GetEnumerator()
        {
            // The list is copied under the lock, so iteration needs no lock and is unaffected by
            // later adds or removes.
            List<DecodeEngine> decodeEngines;

            lock (m_decodeEnginesLock)
            {
                decodeEngines = new List<DecodeEngine>(m_decodeEngines);
            }

            return decodeEngines.GetEnumerator();
        }

        /// <summary>
        /// Non-generic form, returning an enumerator over the same kind of snapshot.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            List<DecodeEngine> decodeEngines;

            lock (m_decodeEnginesLock)
            {
                decodeEngines = new List<DecodeEngine>(m_decodeEngines);
            }

            return decodeEngines.GetEnumerator();
        }

        #endregion

        #region INotifyCollectionChanged Members

        /// <summary>
        /// Event raised when the collection changes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// On another thread, Invoke blocks the caller while the call re-enters itself on the
        /// dispatcher thread, where the comparison matches and the event is raised.
        /// </summary>
        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (m_dispatcher != Dispatcher.CurrentDispatcher)
            {
                m_dispatcher.Invoke((Delegate)new Action(() => { OnCollectionChanged(e); }));
            }
            else if (!m_isDisposed && CollectionChanged != null)
            {
                // Handlers run synchronously, before the add or remove method that triggered them
                // returns.
                CollectionChanged(this, e);
            }
        }

        #endregion
    }
}
