using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The base of the data set stores: the store's name and settings, its data sets and its child
    /// stores. A derived store supplies the two collections.
    /// </summary>
    public abstract class DataSetStore : IDataSetStore
    {
        /// <summary>
        /// The content type of the parts of a package that hold the data sets of a store packed
        /// into one stream (see <see cref="BaseCache.SaveDataSetStoreToStream"/>).
        /// </summary>
        public const string PackedDataSetContentType = "application/vnd.dordavio.dataset";

        private bool m_isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSetStore"/> class.
        /// </summary>
        protected DataSetStore(string name, bool isReadOnly)
        {
            Name = name ?? string.Empty;
            IsReadOnly = isReadOnly;
            DataSetToSendLast = string.Empty;
        }

        ~DataSetStore()
        {
            Dispose(false);
        }

        public string Name { get; private set; }

        public bool IsReadOnly { get; private set; }

        public IDataSetCollection DataSets { get; protected set; }

        public IDataSetStoreCollection Stores { get; protected set; }

        public bool IsForRemoteDevice { get; protected set; }

        public int RemoteDeviceOffset { get; protected set; }

        public bool FlattenDirectoryStructureOnSend { get; protected set; }

        public string DataSetToSendLast { get; protected set; }

        public bool? CanBeUsedAsRemoteDevicePCSpecificStore { get; protected set; }

        public void RequireDirectoryStructureToBeFlattenedOnSend()
        {
            FlattenDirectoryStructureOnSend = true;
        }

        public void RecordTheNameOfTheLastDataSetToSend(string name)
        {
            DataSetToSendLast = name ?? string.Empty;
        }

        /// <summary>
        /// Gets the content type of the package parts that hold data sets when a store is read
        /// from a single stream.
        /// </summary>
        protected string StreamContentType => PackedDataSetContentType;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the data sets and disposes the child stores.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !m_isDisposed)
            {
                m_isDisposed = true;
                CloseDataSets();
                if (Stores != null)
                {
                    foreach (IDataSetStore store in Stores)
                    {
                        store.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Closes the streams of the data sets.
        /// </summary>
        protected void CloseDataSets()
        {
            (DataSets as DataSetCollection)?.Close();
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Holds the data sets of a store by name (case-sensitive, as file names on a device are).
    /// </summary>
    internal abstract class DataSetCollection : IDataSetCollection
    {
        protected readonly Dictionary<string, Stream> m_dataSets = new Dictionary<string, Stream>(StringComparer.Ordinal);

        public int Count => m_dataSets.Count;

        public virtual Stream this[string name]
        {
            get
            {
                if (!TryGetValue(name, out Stream stream))
                    throw new KeyNotFoundException(string.Format("There is no data set named '{0}'.", name));
                return stream;
            }
        }

        public bool Contains(string name) => name != null && m_dataSets.ContainsKey(name);

        public virtual bool TryGetValue(string name, out Stream stream)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            return m_dataSets.TryGetValue(name, out stream);
        }

        public void Add(string name, Stream stream) => Add(name, stream, false);

        public abstract void Add(string name, Stream stream, bool mayBeFlushed);

        public abstract bool Remove(string name);

        public IEnumerator<string> GetEnumerator() => m_dataSets.Keys.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Closes every stream the collection holds.
        /// </summary>
        public void Close()
        {
            foreach (Stream stream in m_dataSets.Values)
            {
                stream?.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds the child stores of a store by name.
    /// </summary>
    internal abstract class DataSetStoreCollection : IDataSetStoreCollection
    {
        protected readonly Dictionary<string, IDataSetStore> m_stores = new Dictionary<string, IDataSetStore>(StringComparer.Ordinal);

        public int Count => m_stores.Count;

        public virtual IDataSetStore this[string name]
        {
            get
            {
                if (name == null)
                    throw new ArgumentNullException(nameof(name));
                if (!m_stores.TryGetValue(name, out IDataSetStore store))
                    throw new KeyNotFoundException(string.Format("There is no store named '{0}'.", name));
                return store;
            }
        }

        public bool Contains(string name) => name != null && m_stores.ContainsKey(name);

        public IEnumerator<IDataSetStore> GetEnumerator() => m_stores.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Data sets held in memory; the store can change.
    /// </summary>
    internal sealed class MemoryBackedDataSetCollection : DataSetCollection
    {
        public override void Add(string name, Stream stream, bool mayBeFlushed)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // Dictionary.Add refuses a second data set of the same name.
            m_dataSets.Add(name, stream);
        }

        public override bool Remove(string name)
        {
            if (name != null && m_dataSets.TryGetValue(name, out Stream stream))
            {
                stream.Dispose();
                return m_dataSets.Remove(name);
            }
            return false;
        }
    }

    /// <summary>
    /// Child stores held in memory; a missing store is created when it is asked for.
    /// </summary>
    internal sealed class MemoryBackedDataSetStoreCollection : DataSetStoreCollection
    {
        public override IDataSetStore this[string name]
        {
            get
            {
                if (string.IsNullOrEmpty(name))
                    throw new ArgumentNullException(nameof(name));
                if (!m_stores.TryGetValue(name, out IDataSetStore store))
                {
                    store = new MemoryBackedDataSetStore(name);
                    m_stores.Add(name, store);
                }
                return store;
            }
        }
    }

    /// <summary>
    /// Data sets read from a folder (one file each) or from a packed stream; changes are refused.
    /// </summary>
    internal sealed class ReadOnlyDataSetCollection : DataSetCollection
    {
        private readonly string m_directory;

        /// <summary>
        /// The data sets are the files of the folder, except the store's own settings and lock
        /// files; each file is opened when first asked for.
        /// </summary>
        public ReadOnlyDataSetCollection(string directory)
        {
            m_directory = directory;
            foreach (string file in Directory.GetFiles(directory))
            {
                string name = Path.GetFileName(file);
                if (name != DataSetStoreOperations.StoreDataSetName && name != BaseCache.LockFileName)
                {
                    m_dataSets.Add(name, null);
                }
            }
        }

        /// <summary>
        /// The data sets are the parts of the package in the stream that have the content type given.
        /// </summary>
        public ReadOnlyDataSetCollection(Stream stream, string contentType)
        {
            foreach (var dataSet in BaseCache.ReadPackedDataSets(stream, contentType))
            {
                m_dataSets[dataSet.Key] = dataSet.Value;
            }
        }

        public override bool TryGetValue(string name, out Stream stream)
        {
            if (!base.TryGetValue(name, out stream))
                return false;

            if (stream == null)
            {
                stream = File.Open(Path.Combine(m_directory, name), FileMode.Open, FileAccess.Read, FileShare.Read);
                m_dataSets[name] = stream;
            }
            return true;
        }

        public override void Add(string name, Stream stream, bool mayBeFlushed)
        {
            throw new InvalidOperationException("The data set store is read-only.");
        }

        public override bool Remove(string name)
        {
            throw new InvalidOperationException("The data set store is read-only.");
        }
    }

    /// <summary>
    /// Child stores read from the sub-folders of a folder; folders whose names start with '~'
    /// (such as the dynamic data sets) are not child stores.
    /// </summary>
    internal sealed class ReadOnlyDataSetStoreCollection : DataSetStoreCollection
    {
        public ReadOnlyDataSetStoreCollection(string directory)
        {
            foreach (string subDirectory in Directory.GetDirectories(directory))
            {
                string name = Path.GetFileName(subDirectory);
                if (!name.StartsWith("~", StringComparison.Ordinal))
                {
                    m_stores.Add(name, new ReadOnlyDataSetStore(subDirectory, name, false));
                }
            }
        }
    }
}
