/*
 * Wraps a ChannelDatabase and sends each read and write either to it or, while a local cache scope
 * is open, to an in-memory copy. Reads go through Query and writes through Perform, both choosing
 * their target from m_usingLocalCache, while the two events always bind to the wrapped database.
 * CreateLocalCacheScope fills a fresh ChannelDatabase by exporting the wrapped one into a memory
 * stream and importing it. Disposing the returned scope copies the contents back and restores
 * routing. The constructor registers a sponsor on the wrapped object's remoting lease, and Dispose
 * unregisters that same sponsor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Lifetime;

namespace DordaVio.Toolset.PropertyDatabases
{
    internal sealed class ChannelDatabaseProxy : ChannelDatabase, IChannelDatabaseProxy
    {
        /// <summary>
        /// Non-null only between a successful CreateLocalCacheScope and the disposal of the scope
        /// it returned.
        /// </summary>
        private LocalCache m_localCache;
        /// <summary>
        /// Set by LocalCache only after its copy completes, so a failed export or import leaves
        /// routing on the wrapped database.
        /// </summary>
        private bool m_usingLocalCache;

        private readonly ChannelDatabase m_channelDatabase;
        /// <summary>
        /// Held in a field so that Dispose can unregister the same sponsor instance it registered.
        /// </summary>
        private readonly ISponsor m_sponsor = new ClientSponsor();

        public ChannelDatabaseProxy(ChannelDatabase channelDatabase)
        {
            m_channelDatabase = channelDatabase ?? throw new ArgumentNullException(nameof(channelDatabase));
            var lease = m_channelDatabase.GetLifetimeServiceAsILease();
            // The null-conditional skips sponsoring when no lease is returned.
            lease?.Register(m_sponsor);
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                // An open scope is disposed first, so its contents are written back into the
                // wrapped database before the lease sponsor is removed.
                if(m_localCache != null)
                {
                    m_localCache.Dispose();
                    m_localCache = null;
                }

                var lease = m_channelDatabase.GetLifetimeServiceAsILease();
                lease?.Unregister(m_sponsor);
            }

            base.Dispose(disposing);
        }

        #region IChannelDatabase Members

        public override IObservableCollection<ChannelIdentifier> Keys
        {
            get { return Query(db => db.Keys); }
        }

        /// <summary>
        /// Event accessors bypass the cache, so handlers attach to the wrapped database even while
        /// a scope is open.
        /// </summary>
        public override event QueryRemoveChannelEventHandler QueryRemoval
        {
            add { m_channelDatabase.QueryRemoval += value; }
            remove { m_channelDatabase.QueryRemoval -= value; }
        }

        public override event EventHandler<ChannelsEditedEventArgs> ChannelsEdited
        {
            add { m_channelDatabase.ChannelsEdited += value; }
            remove { m_channelDatabase.ChannelsEdited -= value; }
        }

        public override bool AnyDuplicates(Stream sourceStream)
        {
            return Query(db => db.AnyDuplicates(sourceStream));
        }

        public override bool AreAnyIdentifiersHidden(IEnumerable<ChannelIdentifier> identifiers)
        {
            return Query(db => db.AreAnyIdentifiersHidden(identifiers));
        }

        public override void Edit(ChannelIdentifier identifier, ChannelDisplayProperty property, object newValue)
        {
            Perform(db => db.Edit(identifier, property, newValue));
        }

        public override void Edit(IEnumerable<ChannelIdentifier> identifiers, ChannelDisplayProperty property, object newValue)
        {
            Perform(db => db.Edit(identifiers, property, newValue));
        }

        public override void EnsureContains(ChannelIdentifier identifier)
        {
            Perform(db => db.EnsureContains(identifier));
        }

        public override void EnsureContains(ChannelIdentifier identifier, IChannelDisplayInformation suggestedInfo)
        {
            Perform(db => db.EnsureContains(identifier, suggestedInfo));
        }

        internal override void Export(Stream destinationStream)
        {
            Perform(db => db.Export(destinationStream));
        }

        public override void Export(IEnumerable<ChannelIdentifier> channelsToExport, Stream destinationStream)
        {
            Perform(db => db.Export(channelsToExport, destinationStream));
        }

        public override void ExportLegacy(IEnumerable<ChannelIdentifier> channelsToExport, Stream destinationStream)
        {
            Perform(db => db.ExportLegacy(channelsToExport, destinationStream));
        }

        public override IEnumerable<ChannelIdentifier> GetFilteredIdentifiers(bool includeDiagnosticChannels, bool includeHiddenChannels)
        {
            return Query(db => db.GetFilteredIdentifiers(includeDiagnosticChannels, includeHiddenChannels));
        }

        public override IChannelDisplayInformation GetInformation(ChannelIdentifier identifier)
        {
            return Query(db => db.GetInformation(identifier));
        }

        public override IEnumerable<IChannelDisplayInformation> GetInformation(IEnumerable<ChannelIdentifier> identifiers)
        {
            return Query(db => db.GetInformation(identifiers));
        }

        public override void Import(Stream sourceStream, bool replaceExistingEntries)
        {
            Perform(db => db.Import(sourceStream, replaceExistingEntries));
        }

        public override bool IsDiagnostic(ChannelIdentifier identifier)
        {
            return Query(db => db.IsDiagnostic(identifier));
        }

        public override bool IsHidden(ChannelIdentifier identifier)
        {
            return Query(db => db.IsHidden(identifier));
        }

        public override void MarkAsDiagnostic(ChannelIdentifier identifier)
        {
            Perform(db => db.MarkAsDiagnostic(identifier));
        }

        public override void MarkAsHidden(ChannelIdentifier identifier)
        {
            Perform(db => db.MarkAsHidden(identifier));
        }

        public override void RevertToDefault(ChannelIdentifier identifier)
        {
            Perform(db => db.RevertToDefault(identifier));
        }

        public override void RevertToDefault(IEnumerable<ChannelIdentifier> identifiers)
        {
            Perform(db => db.RevertToDefault(identifiers));
        }

        /// <summary>
        /// Routing is repeated inline here because an out parameter cannot be used inside the
        /// lambda that Perform would need.
        /// </summary>
        public override void TryRemove(ChannelIdentifier identifier, out bool wasRemoved)
        {
            (m_usingLocalCache ? m_localCache.Cache : m_channelDatabase).TryRemove(identifier, out wasRemoved);
        }

        #endregion

        #region IChannelDatabaseProxy Members

        /// <summary>
        /// Only one scope may exist at a time; a second call before the first is disposed throws.
        /// Changes made through the proxy stay in the copy until the returned object is disposed.
        /// </summary>
        public IDisposable CreateLocalCacheScope()
        {
            if(m_localCache != null)
            {
                throw new InvalidOperationException("Local cache already in use.");
            }

            m_localCache = new LocalCache(this);
            return m_localCache;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Picks the cache or the wrapped database at call time, so the target can change between
        /// successive calls.
        /// </summary>
        private void Perform(Action<ChannelDatabase> action)
        {
            var db = m_usingLocalCache ? m_localCache.Cache : m_channelDatabase;
            action(db);
        }

        private T Query<T>(Func<ChannelDatabase, T> query)
        {
            return m_usingLocalCache ? query(m_localCache.Cache) : query(m_channelDatabase);
        }

        #endregion

        /// <summary>
        /// Owns the in-memory copy used during a scope and moves data between it and the proxy's
        /// wrapped database.
        /// </summary>
        private sealed class LocalCache : IDisposable
        {
            private readonly ChannelDatabase m_localDatabase;
            private readonly ChannelDatabaseProxy m_proxy;

            public LocalCache(ChannelDatabaseProxy proxy)
            {
                m_proxy = proxy;
                m_localDatabase = new ChannelDatabase();

                using(var stream = new MemoryStream())
                {
                    // Exports all entries. Rewinding to position 0 is required, since the export
                    // leaves the stream at its end and the import would otherwise read nothing.
                    m_proxy.m_channelDatabase.Export(stream);
                    stream.Position = 0;
                    // Passing true lets imported entries replace any that already exist in the
                    // target.
                    m_localDatabase.Import(stream, true);
                }

                m_proxy.m_usingLocalCache = true;
            }

            public ChannelDatabase Cache => m_localDatabase;

            /// <summary>
            /// Performs the reverse copy, from the cache into the wrapped database, with
            /// replacement enabled.
            /// </summary>
            public void Dispose()
            {
                using(var stream = new MemoryStream())
                {
                    m_localDatabase.Export(stream);
                    stream.Position = 0;
                    m_proxy.m_channelDatabase.Import(stream, true);
                }

                // Reached only if the write-back succeeds; if export or import throws, the flag
                // stays true and calls keep going to the cache.
                m_proxy.m_usingLocalCache = false;
                // Clearing the proxy's reference allows CreateLocalCacheScope to open a new scope.
                m_proxy.m_localCache = null;
            }
        }
    }
}
