using System;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset.Telemetry
{
    /// <summary>
    /// A buffer of at most <see cref="Capacity"/> items, oldest first. Adding to a full buffer
    /// first raises <see cref="Full"/>, so a handler can take the items and clear the buffer; if it
    /// is still full the oldest item is dropped to make room.
    /// </summary>
    internal sealed class RingBuffer<T> : IEnumerable<T>
    {
        private readonly T[] m_items;
        private readonly IEqualityComparer<T> m_comparer;
        private int m_start;
        private int m_count;

        public RingBuffer(int capacity)
            : this(capacity, EqualityComparer<T>.Default)
        {
        }

        public RingBuffer(int capacity, IEqualityComparer<T> comparer)
        {
            if (capacity < 1)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            m_items = new T[capacity];
            m_comparer = comparer ?? EqualityComparer<T>.Default;
        }

        /// <summary>
        /// Raised when an item is added to a full buffer, before the item is stored.
        /// </summary>
        public event EventHandler Full;

        public int Capacity => m_items.Length;

        /// <summary>
        /// Gets the number of items, or cuts the buffer down to its oldest items.
        /// </summary>
        public int Count
        {
            get { return m_count; }
            set
            {
                if (value < 0 || value > m_count)
                    throw new ArgumentOutOfRangeException(nameof(value));

                m_count = value;
            }
        }

        public void Add(T item)
        {
            if (m_count == m_items.Length)
            {
                Full?.Invoke(this, EventArgs.Empty);

                if (m_count == m_items.Length)
                {
                    m_start = (m_start + 1) % m_items.Length;
                    m_count--;
                }
            }

            m_items[(m_start + m_count) % m_items.Length] = item;
            m_count++;
        }

        public void Clear()
        {
            m_start = 0;
            m_count = 0;
        }

        public bool Contains(T item)
        {
            for (int i = 0; i < m_count; i++)
            {
                if (m_comparer.Equals(m_items[(m_start + i) % m_items.Length], item))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the items, oldest first.
        /// </summary>
        public T[] ToArray()
        {
            T[] result = new T[m_count];
            for (int i = 0; i < m_count; i++)
                result[i] = m_items[(m_start + i) % m_items.Length];

            return result;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
