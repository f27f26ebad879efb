using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Represents a collection of journal entries.
    /// </summary>
    internal class JournalEntryCollection : IJournalEntryCollection
    {
        /// <summary>
        /// Gets the current journal entry, or null if there is no current entry.
        /// </summary>
        public JournalEntry CurrentItem
        {
            // Returns null whenever the position is -1, which is the only state an empty journal
            // can be in.
            get
            {
                if (CurrentPosition < 0)
                    return null;

                return m_journalEntries[CurrentPosition];
            }
        }

        /// <summary>
        /// Starts at -1 because the list starts empty. The setter keeps this value within -1 and
        /// Count - 1.
        /// </summary>
        int m_currentJournalPosition = -1;

        /// <summary>
        /// The index of the current journal entry, or -1 if there are no journal entries.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The specified position is invalid.
        /// </exception>
        public int CurrentPosition
        {
            get { return m_currentJournalPosition; }
            internal set
            {
                // Accepts -1 (no current entry) through Count - 1. For example, with 3 entries the
                // valid values are -1, 0, 1 and 2.
                if (value < -1 || value > m_journalEntries.Count - 1)
                    throw new ArgumentOutOfRangeException("value");

                // Only raise CurrentChanged if the property value changed.
                if (m_currentJournalPosition != value)
                {
                    // Stored before the event is raised, so handlers that read CurrentPosition or
                    // CurrentItem see the new value.
                    m_currentJournalPosition = value;
                    OnCurrentChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the current journal entry position changes.
        /// </summary>
        public event EventHandler CurrentChanged;

        /// <summary>
        /// Raises the <see cref="CurrentChanged"/> event.
        /// </summary>
        /// <param name="args">
        /// A <see cref="EventArgs" /> object that contains no event data.
        /// </param>
        private void OnCurrentChanged(EventArgs args)
        {
            if (CurrentChanged != null)
                CurrentChanged(this, args);
        }

        /// <summary>
        /// A little helper to handle the 'forward' part of a journal.
        /// </summary>
        /// <param name="entry">
        /// The journal entry to add.
        /// </param>
        internal void RemoveForwardJournalEntriesAndPushNew(JournalEntry entry)
        {
            // Walks down from the end so the lower indexes stay valid, and each Remove event
            // carries the index the entry had when it was removed. For example, with Count 5 and
            // position 2, index 4 is removed first, then index 3. Removals only ever happen at the
            // tail, and the view model collection relies on that.
            for (int truncateIndex = m_journalEntries.Count - 1; truncateIndex > CurrentPosition; --truncateIndex)
            {
                // Raise removed
                OnCollectionChanged(
                    new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Remove,
                        m_journalEntries[truncateIndex],
                        truncateIndex));

                // Truncate
                m_journalEntries.RemoveAt(truncateIndex);
            }

            // Raise the current changed event for the removal
            OnCurrentChanged(EventArgs.Empty);

            // Only push the new entry if it's distinct from the current
            bool different;
            // After truncation, the current entry (if any) is always the last one in the list.
            JournalEntry current;
            if (CurrentPosition >= 0)
            {
                current = m_journalEntries[CurrentPosition];
                // If the new entry equals the current one, nothing is pushed and the position is
                // left as it is.
                different = !JournalEntryEqualityComparer.Default.Equals(entry, current);
            }
            else
            {
                // An empty journal always takes the new entry.
                different = true;
            }

            if (different)
            {
                // The new entry is always appended at the end, so its Add event index is Count -
                // 1. The view model collection treats that index as a push.
                m_journalEntries.Add(entry);

                // Raise added
                OnCollectionChanged(
                    new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Add,
                        entry,
                        m_journalEntries.Count - 1));

                // Update position - this is done after the collection has been altered and any CollectionChanged raised, as it
                // is conceptually always the last thing that happens (the user navigates back, then goes forward to somewhere in
                // the temporal journal; then the intent is to navigate back to the beginning of the journal - following any updates
                // to the earlier events caused by the forward navigation). 
                ++CurrentPosition;
            }
        }

        /// <summary>
        /// A private equality comparer used if entries are different.
        /// </summary>
        private sealed class JournalEntryEqualityComparer : IEqualityComparer<JournalEntry>
        {
            // Note that we expose a static Default instance of the EqualityComparer class. This is standard practice, as most ECs are
            // likely to be stateless singletons.
            public static readonly JournalEntryEqualityComparer Default = new JournalEntryEqualityComparer();
            /// <summary>
            /// Private so that Default is the only instance.
            /// </summary>
            private JournalEntryEqualityComparer() { }

            #region IEqualityComparer<JournalEntry> Members

            /// <summary>
            /// Only the two known entry types compare equal, and only to their own type. For
            /// within-root entries, State is compared with == and the root view models are compared
            /// through their weak reference targets. An unknown non-null x throws, and a null x
            /// returns false.
            /// </summary>
            public bool Equals(JournalEntry x, JournalEntry y)
            {
                JournalEntryForNavigationBetweenRootViewModels bw1 = x as JournalEntryForNavigationBetweenRootViewModels;
                JournalEntryForNavigationWithinRootViewModel wth1 = x as JournalEntryForNavigationWithinRootViewModel;

                if (bw1 != null)
                {
                    JournalEntryForNavigationBetweenRootViewModels bw2 =
                        y as JournalEntryForNavigationBetweenRootViewModels;
                    if (bw2 != null)
                        return bw1.Uri == bw2.Uri && bw1.Label == bw2.Label;

                    return false;
                }

                if (wth1 != null)
                {
                    JournalEntryForNavigationWithinRootViewModel wth2 = y as JournalEntryForNavigationWithinRootViewModel;
                    if (wth2 != null)
                        return wth1.Uri == wth2.Uri && wth1.Label == wth2.Label && wth1.State == wth2.State &&
                               wth1.RootViewModel.Target == wth2.RootViewModel.Target;

                    return false;
                }

                if (x != null)
                    throw new ArgumentException("The type is not known.", "x");

                return false;
            }

            /// <summary>
            /// Mixes the runtime type hash with the field hashes using XOR. A null State
            /// contributes int.MaxValue. A null entry or an unknown type throws.
            /// </summary>
            public int GetHashCode(JournalEntry entry)
            {
                if (entry == null) throw new ArgumentNullException("entry");

                int hash = entry.GetType().GetHashCode();

                JournalEntryForNavigationBetweenRootViewModels bw = entry as JournalEntryForNavigationBetweenRootViewModels;
                JournalEntryForNavigationWithinRootViewModel wth =
                    entry as JournalEntryForNavigationWithinRootViewModel;

                if (bw != null)
                    return hash ^ bw.Label.GetHashCode() ^ bw.Uri.GetHashCode();

                if (wth != null)
                    return hash ^ wth.Label.GetHashCode() ^ wth.Uri.GetHashCode() ^ wth.RootViewModel.GetHashCode() ^
                           (wth.State == null ? int.MaxValue : wth.State.GetHashCode());

                throw new ArgumentException("The type is not known.", "entry");
            }

            #endregion
        }

        #region IJournalEntryCollection Members

        /// <summary>
        /// This is the only storage. It changes only inside RemoveForwardJournalEntriesAndPushNew,
        /// which raises the events and moves the position together with each change.
        /// </summary>
        private readonly List<JournalEntry> m_journalEntries = new List<JournalEntry>();

        #endregion

        #region ICollection<JournalEntry> Members

        /// <summary>
        /// Always throws a ReadOnlyException.
        /// </summary>
        /// <exception cref="DataException">
        /// Always.
        /// </exception>
        public void Add(JournalEntry item)
        {
            // The public mutators always throw, so outside code cannot change the list without the
            // matching events and position update.
            throw new ReadOnlyException();
        }

        /// <summary>
        /// Always throws a ReadOnlyException.
        /// </summary>
        /// <exception cref="DataException">
        /// Always.
        /// </exception>
        public void Clear()
        {
            throw new ReadOnlyException();
        }

        /// <summary>
        /// Determines whether the <see cref="JournalEntryCollection" /> contains a specific entry.
        /// </summary>
        /// <param name="item">
        /// The entry to locate in the <see cref="JournalEntryCollection" />.
        /// </param>
        /// <returns>
        /// true if item is found in the <see cref="JournalEntryCollection" />; otherwise, false.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The list itself is enclosed, however, the JournalEntry instances themselves are not.
        /// Consider JournalEntry objects to be entirely immutable, otherwise we can't handle events
        /// on collection changes correctly.
        /// </para>
        /// </remarks>
        public bool Contains(JournalEntry item)
        {
            return m_journalEntries.Contains(item);
        }

        /// <summary>
        /// Gets the position of an entry in the journal, or -1 when it holds none.
        /// </summary>
        public int IndexOf(JournalEntry item)
        {
            return m_journalEntries.IndexOf(item);
        }

        /// <summary>
        /// Copies the entire <see cref="JournalEntryCollection"/> to a compatible one-dimensional <see cref="JournalEntry" />
        /// array, starting at the specified index of the target array.
        /// </summary>
        /// <param name="array">
        /// The one-dimensional <see cref="JournalEntry" /> array that is the destination of the elements copied
        /// from the <see cref="JournalEntryCollection" /> The Array must have zero-based indexing.
        /// </param>
        /// <param name="arrayIndex">
        /// The zero-based index in array at which copying begins.
        /// </param>
        public void CopyTo(JournalEntry[] array, int arrayIndex)
        {
            m_journalEntries.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of JournalEntry objects contained in the <see cref="JournalEntryCollection" />.
        /// </summary>
        public int Count
        {
            get { return m_journalEntries.Count; }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="JournalEntryCollection" /> is read-only.
        /// </summary>
        /// <returns>
        /// true if the <see cref="JournalEntryCollection" /> is read-only; otherwise false.
        /// </returns>
        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// Always throws a ReadOnlyException.
        /// </summary>
        /// <exception cref="DataException">
        /// Always.
        /// </exception>
        public bool Remove(JournalEntry item)
        {
            throw new ReadOnlyException();
        }

        #endregion

        #region IEnumerable<JournalEntry> Members

        /// <summary>Returns an enumerator that iterates through the entires in the collection.</summary>
        /// <returns>
        /// An <see cref="IEnumerator{JournalEntry}" /> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<JournalEntry> GetEnumerator()
        {
            return m_journalEntries.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>Returns an enumerator that iterates through the entires in the collection.</summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator" /> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_journalEntries.GetEnumerator();
        }

        #endregion

        #region INotifyCollectionChanged Members

        /// <summary>
        /// Occurs when a journal entry is added.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Raises the <see cref="CollectionChanged"/> event.
        /// </summary>
        /// <param name="args">
        /// A <see cref="NotifyCollectionChangedEventArgs" /> object that contains event data.
        /// </param>
        // If overriding OnCollectionChanged in a derived class, be sure to call the base class's OnCollectionChanged method so that registered delegates receive the event.  
        protected virtual void OnCollectionChanged (NotifyCollectionChangedEventArgs args)
        {
            if (CollectionChanged != null)
                CollectionChanged (this, args);
        }

        #endregion
    }
}
