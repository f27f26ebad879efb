using System;
using System.Collections.Generic;
using System.IO;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A store of named data sets (streams of bytes sent to a device) and of named child stores.
    /// </summary>
    public interface IDataSetStore : IDisposable
    {
        /// <summary>
        /// Gets the name of the store (empty for a root store).
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets a value indicating whether the store refuses changes.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Gets the data sets of this store.
        /// </summary>
        IDataSetCollection DataSets { get; }

        /// <summary>
        /// Gets the child stores of this store.
        /// </summary>
        IDataSetStoreCollection Stores { get; }

        /// <summary>
        /// Gets a value indicating whether the store's data sets are for a remote device (one
        /// reached through the logger) rather than for the logger itself.
        /// </summary>
        bool IsForRemoteDevice { get; }

        /// <summary>
        /// Gets the offset of the remote device the store is for.
        /// </summary>
        int RemoteDeviceOffset { get; }

        /// <summary>
        /// Gets a value indicating whether the store's folders are flattened when it is sent.
        /// </summary>
        bool FlattenDirectoryStructureOnSend { get; }

        /// <summary>
        /// Gets the name of the data set that must be sent after all others, or empty.
        /// </summary>
        string DataSetToSendLast { get; }

        /// <summary>
        /// Gets whether a remote device's store can hold the PC specific data sets; null when the
        /// store does not say.
        /// </summary>
        bool? CanBeUsedAsRemoteDevicePCSpecificStore { get; }

        /// <summary>
        /// Makes the store's folders be flattened when it is sent (sets <see cref="FlattenDirectoryStructureOnSend"/>).
        /// </summary>
        void RequireDirectoryStructureToBeFlattenedOnSend();

        /// <summary>
        /// Names the data set that must be sent after all others (sets <see cref="DataSetToSendLast"/>).
        /// </summary>
        void RecordTheNameOfTheLastDataSetToSend(string name);
    }

    /// <summary>
    /// The data sets of a store, by name. Enumerating gives the names.
    /// </summary>
    public interface IDataSetCollection : IEnumerable<string>
    {
        /// <summary>
        /// Gets the number of data sets.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets the stream of the named data set.
        /// </summary>
        /// <exception cref="KeyNotFoundException">There is no data set of that name.</exception>
        Stream this[string name] { get; }

        /// <summary>
        /// Determines whether the collection holds a data set of that name.
        /// </summary>
        bool Contains(string name);

        /// <summary>
        /// Gets the stream of the named data set if there is one.
        /// </summary>
        bool TryGetValue(string name, out Stream stream);

        /// <summary>
        /// Adds a data set; the collection takes the stream over.
        /// </summary>
        void Add(string name, Stream stream);

        /// <summary>
        /// Adds a data set; with <paramref name="mayBeFlushed"/> the collection may write the
        /// stream out and release it before the store is disposed.
        /// </summary>
        void Add(string name, Stream stream, bool mayBeFlushed);

        /// <summary>
        /// Removes the named data set.
        /// </summary>
        bool Remove(string name);
    }

    /// <summary>
    /// The child stores of a store, by name. Enumerating gives the stores.
    /// </summary>
    public interface IDataSetStoreCollection : IEnumerable<IDataSetStore>
    {
        /// <summary>
        /// Gets the number of child stores.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets the named child store. A store that can change creates it when it is missing.
        /// </summary>
        IDataSetStore this[string name] { get; }

        /// <summary>
        /// Determines whether there is a child store of that name.
        /// </summary>
        bool Contains(string name);
    }
}
