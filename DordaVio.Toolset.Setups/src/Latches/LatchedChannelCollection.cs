using System;
using DordaVio.Toolset.Setups.Channels;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups.Latches
{
    /// <summary>
    /// Represents a collection of <see cref="LatchedChannel"/> objects.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LatchedChannelCollection : IList, IList<LatchedChannel>
    {
        /// <summary>
        /// Stands in for a legacy latched channel and passes changes to input and averaging time on
        /// to the underlying latch item.
        /// </summary>
        private sealed class LegacyLatchedChannelProxy : LatchedChannel
        {
            public LegacyLatchedChannelProxy(LatchedItem item)
                : base(() => 0.0)
            {
                m_item = item;
            }

            /// <summary>
            /// Runs inside the undo scope of the setter, so the item's change is undone together
            /// with the proxy's.
            /// </summary>
            protected override void OnPreviewInputChanged()
            {
                m_item.Input = this.Input;
            }

            protected override void OnPreviewAveragingTimeChanged()
            {
                m_item.AveragingTime = this.AveragingTime;
            }

            private readonly LatchedItem m_item;
        }
        private readonly LatchedItemCollection m_itemCollection;
        private readonly Latch m_parent;
        internal LatchedChannelCollection(LatchedItemCollection itemCollection, Latch parent)
        {
            m_itemCollection = itemCollection;
            m_parent = parent;
        }
        #region Add
        /// <summary>
        /// Adds a new <see cref="LatchedChannel"/> to this collection.
        /// </summary>
        /// <returns>
        /// The newly created <see cref="LatchedChannel"/> object.
        /// </returns>
        [Obsolete("Use Latch.Items.Add() instead", true)]
        public LatchedChannel Add()
        {
            // The obsolete error flag stops this method being compiled into new callers.
            if (IsReadOnly)
            {
                throw new NotEditableException();
            }
            // The proxy returned is not a setup resource, so a later lookup by index or
            // enumeration cannot return it.
            return new LegacyLatchedChannelProxy(m_itemCollection.Add());
        }
        #endregion
        #region IList<LatchedChannel> Members
        #region IndexOf
        /// <summary>
        /// Determines the index of a specific <see cref="LatchedChannel"/> in this collection.
        /// </summary>
        /// <param name="item">
        /// The <see cref="LatchedChannel"/> to determine the index for.
        /// </param>
        /// <returns>
        /// The index of <paramref name="item"/> in this collection,
        /// or negative one (-1) if it was not found.
        /// </returns>
        public int IndexOf(LatchedChannel item)
        {
            int ret = 0;
            bool found = false;
            if (item != null)
            {
                // Matching is by the channel's name read as a key, not by reference. A renamed
                // channel, or one whose name is not a latched input, is not found.
                ChannelKey itemKey = new ChannelKey(item.Name);
                foreach (var innerItem in m_itemCollection)
                {
                    if (ResourceKeyComparer<ChannelKey>.Default.Equals(innerItem.LatchedInput, itemKey))
                    {
                        found = true;
                        break;
                    }
                    else
                    {
                        ret += 1;
                    }
                }
            }
            // A null item, or no match, gives -1.
            if (!found)
            {
                return -1;
            }

            return ret;
        }
        #endregion
        #region Insert
        void IList<LatchedChannel>.Insert(int index, LatchedChannel item)
        {
            throw new NotSupportedException();
        }
        #endregion
        #region RemoveAt
        /// <summary>
        /// Removes a specific <see cref="LatchedChannel"/> from this collection
        /// by its index.
        /// </summary>
        /// <param name="index">
        /// The index to remove the item from.
        /// </param>
        public void RemoveAt(int index)
        {
            m_itemCollection.RemoveAt(index);
        }
        #endregion
        #region this[int]
        /// <summary>
        /// Gets the <see cref="LatchedChannel"/> at the
        /// specified index.
        /// </summary>
        /// <param name="index">
        /// The index to get the <see cref="LatchedChannel"/> for.
        /// </param>
        /// <returns>
        /// A <see cref="LatchedChannel"/> value that represents
        /// the value at the specified <paramref name="index"/>.
        /// </returns>
        public LatchedChannel this[int index]
        {
            get
            {
                LatchedItem item = m_itemCollection[index];
                ChannelKey key = item.LatchedInput;
                // Can return null if the key does not resolve to a latched channel in the setup.
                return m_parent.Setup.ResolveResource(key) as LatchedChannel;
            }
            set
            {
                throw new NotSupportedException();
            }
        }
        #endregion
        #endregion
        #region ICollection<LatchedChannel> Members
        #region Add
        void ICollection<LatchedChannel>.Add(LatchedChannel item)
        {
            throw new NotSupportedException();
        }
        #endregion     
        #region Clear
        /// <summary>
        /// Removes all of the <see cref="LatchedChannel"/> objects
        /// from this collection.
        /// </summary>
        public void Clear()
        {
            m_itemCollection.Clear();
        }
        #endregion
        #region Contains
        /// <summary>
        /// Determines whether this collection contains
        /// a specific <see cref="LatchedChannel"/> object.
        /// </summary>
        /// <param name="item">
        /// The <see cref="LatchedChannel"/> object to check for.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if <paramref name="item"/>
        /// belongs to this collection; otherwise,
        /// <see langword="false"/>.
        /// </returns>
        public bool Contains(LatchedChannel item)
        {
            return IndexOf(item) != -1;
        }
        #endregion        
        #region CopyTo
        /// <summary>
        /// Copies the contents of this collection to a one-dimensional
        /// array.
        /// </summary>
        /// <param name="array">
        /// The array to copy the contents to.
        /// </param>
        /// <param name="arrayIndex">
        /// The index to start copying to.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <para>
        /// <paramref name="array"/> is <see langword="null"/>.
        /// </para>
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para>
        /// <paramref name="arrayIndex"/> is negative.        
        /// </para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <para>
        /// <paramref name="array"/> is multi-dimensional.        
        /// </para>
        /// <para>
        /// - or -        
        /// </para>
        /// <para>
        /// <paramref name="arrayIndex"/> is equal to or greater than
        /// the length of <paramref name="array"/>.        
        /// </para>
        /// <para>
        /// - or -        
        /// </para>
        /// <para>
        /// The number of elements in the source collection
        /// is greater than the available space from <paramref name="arrayIndex"/>
        /// to the end of the destination <paramref name="array"/>.
        /// </para>
        /// <para>        
        /// - or -        
        /// </para>
        /// <para>
        /// Type <see cref="LatchedChannel"/> cannot be cast automatically
        /// to the type of the destination <paramref name="array"/>.
        /// </para>
        /// </exception>
        public void CopyTo(LatchedChannel[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            if (array.Rank != 1)
            {
                throw new ArgumentException("The array must have rank 1.", nameof(array));
            }

            if (array.GetLowerBound(0) != 0)
            {
                throw new ArgumentException("The array must have a lower bound in the first dimension of 0.", nameof(array));
            }

            if (arrayIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(arrayIndex), "Must be non-negative.");
            }

            // Counted on the inner item collection, which can be larger than the number of
            // channels that resolve. Elements that do not resolve are copied as null.
            if (array.Length - arrayIndex < Count)
            {
                throw new ArgumentOutOfRangeException(nameof(arrayIndex), "Must be less than the size of the collection.");
            }

            foreach (LatchedChannel channel in this)
            {
                array[arrayIndex] = channel;
                arrayIndex++;
            }
        }
        #endregion
        #region Count
        /// <summary>
        /// Gets the number of <see cref="LatchedChannel"/> objects
        /// in this collection.
        /// </summary>
        /// <returns>
        /// An <see cref="Int32"/> value that represents
        /// the number of <see cref="LatchedChannel"/> objects
        /// in this collection.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The value is zero if no objects are in this collection.
        /// </para>
        /// </remarks>
        public int Count
        {
            get
            {
                return m_itemCollection.Count;
            }
        }
        #endregion
        #region IsReadOnly
        /// <summary>
        /// Gets a value indicating whether this collection can be
        /// changed.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if this collection is read-only;
        /// otherwise, <see langword="false"/>.
        /// </returns>
        /// <remarks>
        /// <para>
        /// Read-only collections do not support the <see cref="Clear"/>,
        /// <see cref="ICollection{T}.Add(T)"/>, or <see cref="ICollection{T}.Remove(T)"/>
        /// methods.
        /// </para>
        /// </remarks>
        public bool IsReadOnly
        {
            get
            {
                return m_itemCollection.IsReadOnly;
            }
        }
        #endregion
        #region Remove
        /// <summary>
        /// Removes a specific <see cref="LatchedChannel"/> object from
        /// this collection.
        /// </summary>
        /// <param name="item">
        /// The object to remove from this collection.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if <paramref name="item"/> was
        /// removed from this collection; otherwise, <see langword="false"/>.
        /// </returns>
        public bool Remove(LatchedChannel item)
        {
            bool found = false;
            int index = IndexOf(item);
            if (index != -1)
            {
                m_itemCollection.RemoveAt(index);
                found = true;
            }
            return found;
        }
        #endregion
        #endregion
        #region IEnumerable<LatchedChannel> Members

        /// <summary>
        /// Gets an object for enumerating across the contents of this collection.
        /// </summary>
        /// <returns>
        /// An object for enumerating across the contents of this collection.
        /// </returns>
        public IEnumerator<LatchedChannel> GetEnumerator()
        {
            foreach (var item in m_itemCollection)
            {
                ChannelKey key = item.LatchedInput;
                // Yields null for items whose key does not resolve to a latched channel, so the
                // enumeration can contain null.
                yield return m_parent.Setup.ResolveResource(key) as LatchedChannel;
            }
            yield break;
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IList Members

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        void IList.Clear()
        {
            Clear();
        }

        bool IList.Contains(object value)
        {
            // Null is accepted and gives "not found" rather than an exception.
            VerifyItemType(value);
            return Contains((LatchedChannel)value);
        }

        int IList.IndexOf(object value)
        {
            VerifyItemType(value);
            return IndexOf((LatchedChannel)value);
        }

        private static void VerifyItemType(object value)
        {
            if (!((value is LatchedChannel) || (value == null)))
            {
                throw new ArgumentException("Value is wrong type.", nameof(value));
            }
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        bool IList.IsFixedSize
        {
            get { return m_itemCollection.IsFixedSize; }
        }

        bool IList.IsReadOnly
        {
            get { return m_itemCollection.IsReadOnly; }
        }

        void IList.Remove(object value)
        {
            // A value of the wrong type throws from IndexOf here instead of being ignored.
            int index = ((IList)this).IndexOf(value);
            if (index >= 0)
            {
                RemoveAt(index);
            }
        }

        object IList.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region ICollection Members

        void ICollection.CopyTo(Array array, int index)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            if (array.Rank != 1)
            {
                throw new ArgumentException("The array must have rank 1.", nameof(array));
            }

            if (array.GetLowerBound(0) != 0)
            {
                throw new ArgumentException("The array must have a lower bound in the first dimension of 0.", nameof(array));
            }

            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Must be non-negative.");
            }

            if (array.Length - index < Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Must be less than the size of the collection.");
            }

            // A typed array of latched channels goes through the typed copy, which avoids a cast
            // for each element.
            LatchedChannel[] destination = array as LatchedChannel[];
            if (destination != null)
            {
                CopyTo(destination, index);
                return;
            }

            Type destinationElementType = array.GetType().GetElementType();
            Type sourceElementype = typeof(LatchedChannel);
            // Either direction of assignability is allowed. An array of a subtype passes this
            // check and fails only later if an element has the wrong type.
            if (!destinationElementType.IsAssignableFrom(sourceElementype) && !sourceElementype.IsAssignableFrom(destinationElementType))
            {
                throw new ArgumentException("Invalid array type.", nameof(array));
            }

            // Arrays of value types cannot hold latched channels and are rejected here.
            object[] objects = array as object[];
            if (objects == null)
            {
                throw new ArgumentException("Invalid array type.", nameof(array));
            }

            try
            {
                IList list = this;
                for (int count = 0; count < this.Count; count++)
                {
                    objects[index++] = list[count];
                }
            }
            catch (ArrayTypeMismatchException)
            {
                // A mismatch partway through leaves earlier elements already written.
                throw new ArgumentException("Invalid array type.", nameof(array));
            }
        }

        /// <summary>
        /// Gets a value indicating whether this collection is
        /// synchronized for thread-safety.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if this collection is synchronized;
        /// otherwise, <see langword="false"/>.
        /// </returns>
        public bool IsSynchronized
        {
            get { return false; }
        }

        /// <summary>
        /// Gets an object that can be used to synchronize access to this collection.
        /// </summary>
        /// <returns>
        /// An object that can be used to synchronize access to this collection.
        /// </returns>
        public object SyncRoot
        {
            get { return this; }
        }

        #endregion
    }
}
