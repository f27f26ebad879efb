/*
 * Holds one InformationCacheDictionary per key type and exposes them through IDictionary for
 * lookup and enumeration only. Entries enter solely through the internal Add overload, which files
 * each cache under its own InternalKeyType. Every public mutating member throws
 * NotSupportedException, so outside code can read the set but not change it. Lookups reject a null
 * key with ArgumentNullException before reaching the inner dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a cache of <see cref="InformationCacheDictionary"/> for a given
    /// compilation logic.
    /// </summary>
    /// <remarks>Each compiler creates a new (if not already existing)
    /// <see cref="CompilationCacheDictionary"/> when it is run, exposing information on
    /// the cache dictionaries that are part of this collection.</remarks>
    public sealed class CompilationCacheDictionary : IDictionary<Type, InformationCacheDictionary>
    {
        /// <summary>
        /// Backing store: all reads and enumeration forward to it, and only the internal Add writes
        /// to it.
        /// </summary>
        private readonly Dictionary<Type, InformationCacheDictionary> m_contents = new Dictionary<Type, InformationCacheDictionary>();

        internal CompilationCacheDictionary()
        { }

        internal void Add(InformationCacheDictionary cache)
        {
            if (cache == null)
                throw new ArgumentNullException("cache");

            // The key is taken from the cache itself, so a cache cannot be filed under another
            // type. A second cache with the same InternalKeyType makes Dictionary.Add throw
            // ArgumentException.
            m_contents.Add(cache.InternalKeyType, cache);
        }

        /// <summary>
        /// Refused so that every key stays equal to its cache's own InternalKeyType.
        /// </summary>
        public void Add(Type key, InformationCacheDictionary value)
        {
            throw new NotSupportedException();
        }

        public bool ContainsKey(Type key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            return m_contents.ContainsKey(key);
        }

        public ICollection<Type> Keys
        {
            // Live view of the inner dictionary, so it also shows caches added later.
            get { return m_contents.Keys; }
        }

        public bool Remove(Type key)
        {
            throw new NotSupportedException();
        }

        public bool TryGetValue(Type key, out InformationCacheDictionary value)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            return m_contents.TryGetValue(key, out value);
        }

        public ICollection<InformationCacheDictionary> Values
        {
            get { return m_contents.Values; }
        }

        public InformationCacheDictionary this[Type key]
        {
            get
            {
                if (key == null)
                    throw new ArgumentNullException("key");
                // A type with no registered cache throws KeyNotFoundException; TryGetValue probes
                // without throwing.
                return m_contents[key];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public void Add(KeyValuePair<Type, InformationCacheDictionary> item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(KeyValuePair<Type, InformationCacheDictionary> item)
        {
            // Matches only when both the key and the cache equal a stored pair.
            return ((ICollection<KeyValuePair<Type, InformationCacheDictionary>>)m_contents).Contains(item);
        }

        public void CopyTo(KeyValuePair<Type, InformationCacheDictionary>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<Type, InformationCacheDictionary>>)m_contents).CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return m_contents.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<Type, InformationCacheDictionary> item)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<KeyValuePair<Type, InformationCacheDictionary>> GetEnumerator()
        {
            return m_contents.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_contents.GetEnumerator();
        }
    }
}
