using System;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A read-only view of a collection: it reads through to the collection and refuses changes.
    /// </summary>
    [Serializable]
    public sealed class ReadOnlyWrapperCollection<T> : ICollection<T>
    {
        private readonly ICollection<T> m_collection;

        public ReadOnlyWrapperCollection(ICollection<T> collection)
        {
            m_collection = collection ?? throw new ArgumentNullException(nameof(collection));
        }

        public int Count => m_collection.Count;

        public bool IsReadOnly => true;

        public bool Contains(T item) => m_collection.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => m_collection.CopyTo(array, arrayIndex);

        public IEnumerator<T> GetEnumerator() => m_collection.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        void ICollection<T>.Add(T item) => throw new NotSupportedException();

        void ICollection<T>.Clear() => throw new NotSupportedException();

        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
    }
}
