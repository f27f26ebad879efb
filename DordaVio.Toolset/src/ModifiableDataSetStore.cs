using System;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A store over another store (e.g. a cached setup being sent) whose data sets and child
    /// stores can be added, replaced and removed without changing the store beneath, until it is
    /// locked. Disposing it disposes the store beneath.
    /// </summary>
    public sealed class ModifiableDataSetStore : DataSetStore
    {
        private readonly IDataSetStore m_source;

        /// <summary>
        /// Initialises a new instance of the <see cref="ModifiableDataSetStore"/> class over <paramref name="source"/>.
        /// </summary>
        public ModifiableDataSetStore(IDataSetStore source)
            : base(source?.Name, false)
        {
            m_source = source ?? throw new ArgumentNullException(nameof(source));

            IsForRemoteDevice = source.IsForRemoteDevice;
            RemoteDeviceOffset = source.RemoteDeviceOffset;
            FlattenDirectoryStructureOnSend = source.FlattenDirectoryStructureOnSend;
            DataSetToSendLast = source.DataSetToSendLast;
            CanBeUsedAsRemoteDevicePCSpecificStore = source.CanBeUsedAsRemoteDevicePCSpecificStore;

            DataSets = new ModifiableDataSetCollection(this, source.DataSets);
            Stores = new ModifiableDataSetStoreCollection(source.Stores);
        }

        /// <summary>
        /// Gets a value indicating whether the store has been locked against changes.
        /// </summary>
        public bool IsLocked { get; private set; }

        /// <summary>
        /// Locks the store and its child stores against any further change.
        /// </summary>
        public void Lock()
        {
            IsLocked = true;
            foreach (ModifiableDataSetStore store in Stores)
            {
                store.Lock();
            }
        }

        /// <summary>
        /// Gets the number of bytes in all the data sets of the store and its child stores.
        /// </summary>
        public int TotalSize
        {
            get
            {
                long size = DataSets.Sum(name => DataSets[name].Length);
                return checked((int)size + Stores.Cast<ModifiableDataSetStore>().Sum(store => store.TotalSize));
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                m_source.Dispose();
            }
        }

        /// <summary>
        /// The data sets of the store beneath, with the changes made here laid over them.
        /// </summary>
        private sealed class ModifiableDataSetCollection : DataSetCollection
        {
            private readonly ModifiableDataSetStore m_owner;
            private readonly IDataSetCollection m_source;

            /// <summary>
            /// A name mapped to <c>null</c> is a data set of the store beneath, read from there.
            /// </summary>
            public ModifiableDataSetCollection(ModifiableDataSetStore owner, IDataSetCollection source)
            {
                m_owner = owner;
                m_source = source;
                foreach (string name in source)
                {
                    m_dataSets.Add(name, null);
                }
            }

            public override bool TryGetValue(string name, out Stream stream)
            {
                if (!base.TryGetValue(name, out stream))
                    return false;
                if (stream == null)
                    return m_source.TryGetValue(name, out stream);
                return true;
            }

            /// <summary>
            /// Adds the data set, or replaces the one of the same name.
            /// </summary>
            public override void Add(string name, Stream stream, bool mayBeFlushed)
            {
                if (string.IsNullOrEmpty(name))
                    throw new ArgumentNullException(nameof(name));
                if (stream == null)
                    throw new ArgumentNullException(nameof(stream));
                VerifyNotLocked();

                if (m_dataSets.TryGetValue(name, out Stream replaced))
                {
                    replaced?.Dispose();
                }
                m_dataSets[name] = stream;
            }

            public override bool Remove(string name)
            {
                VerifyNotLocked();
                if (name != null && m_dataSets.TryGetValue(name, out Stream stream))
                {
                    stream?.Dispose();
                    return m_dataSets.Remove(name);
                }
                return false;
            }

            private void VerifyNotLocked()
            {
                if (m_owner.IsLocked)
                    throw new InvalidOperationException("The data set store is locked.");
            }
        }

        /// <summary>
        /// The child stores of the store beneath, each one modifiable in turn.
        /// </summary>
        private sealed class ModifiableDataSetStoreCollection : DataSetStoreCollection
        {
            public ModifiableDataSetStoreCollection(IDataSetStoreCollection source)
            {
                if (source == null)
                    return;
                foreach (IDataSetStore store in source)
                {
                    m_stores.Add(store.Name, new ModifiableDataSetStore(store));
                }
            }
        }
    }
}
