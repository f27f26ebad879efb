using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// A collection of TimeSyncEntry instances which provides a method of correcting between two different devices' times
    /// </summary>
    public class TimeSyncEntryCollection : ICollection<TimeSyncEntry>
    {
        /// <summary>
        /// Gets the number of TimeSyncEntry instances in this collection
        /// </summary>
        public int Count
        {
            get 
            { 
                return m_items.Count;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this collection can be modified
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Mark this collection as read-only
        /// </summary>
        public void SetReadOnly()
        {
            // The flag cannot be cleared. Contains, CopyTo and enumeration still work once
            // read-only.
            this.IsReadOnly = true;
        }

        /// <summary>
        /// Add the given TimeSyncEntry to this collection
        /// </summary>
        /// <param name="item">The item to add</param>
        public void Add(TimeSyncEntry item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            else if (this.IsReadOnly)
            {
                throw new InvalidOperationException();
            }
            else
            {
                // Entries are kept in insertion order with no sorting or duplicate check.
                // CorrectTime needs strictly increasing SecondaryTime, so callers must add entries
                // in that order.
                m_items.Add(item);
            }
        }

        /// <summary>
        /// Calculate the primary time from the given secondary time, using the closest two TimeSyncEntry
        /// instances, given by the position in the given index pointer.
        /// </summary>
        /// <remarks>
        /// The index is *not* checked for validity - this must be performed by the caller.
        /// </remarks>
        /// <param name="secondaryTime">The secondary time</param>
        /// <param name="index">An pointer to the index within the collection which is the TimeSyncEntry closest in time to the given secondary time</param>
        /// <returns>The equivalent primary time</returns>
        public long CorrectTime(long secondaryTime, ref int index)
        {
            // The index is a caller-owned cursor that only moves forward. Queries must come in
            // non-decreasing secondary time, or the cursor must be reset to 0. A value above Count
            // makes the list indexer throw.
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            long result = secondaryTime;
            var count = m_items.Count;
            switch (count)
            {
                // With no entries the time is returned unchanged.
                case 0:
                    {
                        break;
                    }
                case 1:
                    {
                        var item = this.m_items.First();
                        // One entry gives a constant offset; for example, entry 100→1000 maps 150
                        // to 1050.
                        result = secondaryTime + (item.PrimaryTime - item.SecondaryTime);
                        break;
                    }
                default:
                    {
                        // Advances to the first entry at or after the requested time.
                        while (index < count && this.m_items[index].SecondaryTime < secondaryTime)
                        {
                            index++;
                        }
                        var projectInAllocated = true;
                        // Past the last entry, this extrapolates from the last two entries and
                        // then leaves the cursor at Count.
                        if (index == count)
                        {
                            projectInAllocated = false;
                            index--;
                        }
                        if (this.m_items[index].SecondaryTime == secondaryTime)
                        {
                            result = this.m_items[index].PrimaryTime;
                        }
                        else
                        {
                            // Before the first entry, this extrapolates from the first two.
                            if (index == 0)
                            {
                                index++;
                            }
                            var r = this.m_items[index];
                            // The cursor is left on the left-hand entry, so the next call re-scans
                            // from there.
                            index--;
                            var l = this.m_items[index];
                            // Linear interpolation truncated toward zero. With entries 100→1000
                            // and 200→1200, 150 gives 1100, 250 gives 1300 and 50 gives 900. The
                            // product is formed in long before the cast, so it must fit in 64
                            // bits, and neighbouring SecondaryTime values must differ.
                            result = (long)(l.PrimaryTime + (double)((secondaryTime - l.SecondaryTime) * ((r.PrimaryTime - l.PrimaryTime))) / (r.SecondaryTime - l.SecondaryTime));
                        }
                        if (!projectInAllocated)
                        {
                            index = count;
                        }
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// Removes all items from this collection
        /// </summary>
        public void Clear()
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException();
            }
            m_items.Clear();
        }

        /// <summary>
        /// Gets a value indicating whether the given item is present in the collection
        /// </summary>
        /// <param name="item">The TimeSyncEntry to check</param>
        /// <returns>A value indicating whether the given item is present</returns>
        public bool Contains(TimeSyncEntry item)
        {
            return m_items.Contains(item);
        }

        /// <summary>
        /// Copies the contents of this array into a new array
        /// </summary>
        /// <param name="array">The array to copy into</param>
        /// <param name="arrayIndex">The insertion point of the collection into the array</param>
        public void CopyTo(TimeSyncEntry[] array, int arrayIndex)
        {
            m_items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes a single instance of the given instance from the collection
        /// </summary>
        /// <param name="item">The item to remove</param>
        /// <returns>A value indicating whether the removal operation succeeded</returns>
        public bool Remove(TimeSyncEntry item)
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException();
            }
            return m_items.Remove(item);
        }

        /// <summary>
        /// Gets an enumerator to enumerate the collection's items
        /// </summary>
        /// <returns></returns>
        public IEnumerator<TimeSyncEntry> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        /// <see cref="GetEnumerator"/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        /// <summary>
        /// Internal collection of TimeSyncEntry instances
        /// </summary>
        private readonly List<TimeSyncEntry> m_items = new List<TimeSyncEntry>();
    }
}
