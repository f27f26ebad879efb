using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset.Telemetry
{
    /// <summary>
    /// A set of items that may be changed from one thread while another enumerates it: each
    /// enumeration walks a snapshot. Adding an item already present does nothing.
    /// </summary>
    internal sealed class ThreadSafeUniqueCollection<T> : IEnumerable<T>
    {
        private readonly object m_lock = new object();
        private List<T> m_items = new List<T>();

        /// <summary>
        /// Adds the item unless it is present; returns whether it was added.
        /// </summary>
        public bool Add(T item)
        {
            lock (m_lock)
            {
                if (m_items.Contains(item))
                    return false;

                m_items = new List<T>(m_items) { item };
                return true;
            }
        }

        public bool Remove(T item)
        {
            lock (m_lock)
            {
                if (!m_items.Contains(item))
                    return false;

                var items = new List<T>(m_items);
                items.Remove(item);
                m_items = items;
                return true;
            }
        }

        public void Clear()
        {
            lock (m_lock)
                m_items = new List<T>();
        }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> items;
            lock (m_lock)
                items = m_items;

            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
