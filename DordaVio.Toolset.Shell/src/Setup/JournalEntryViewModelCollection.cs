using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A collection of view model entries that correspond to journal entries, whose order is reversed (so that the end of 
    /// the collection - the last added journal - is the first entry in the collection of view models).
    /// </summary>
    public class JournalEntryViewModelCollection : ICollection<JournalEntryViewModel>, INotifyCollectionChanged
    {
        /// <summary>
        /// Kept in reverse journal order: view index = (Count - 1) - journal index. For example,
        /// with 3 entries, journal index 0 is view index 2.
        /// </summary>
        IList<JournalEntryViewModel> m_viewModelEntries;

        /// <summary>
        /// Remembers the item currently flagged so that its flag can be cleared on the next update.
        /// </summary>
        JournalEntryViewModel m_previousCurrentViewModel;

        readonly IJournalEntryCollection m_journalEntries;

        #region ctor

        public JournalEntryViewModelCollection(IJournalEntryCollection journalEntries)
        {
            if (journalEntries == null)
                throw new ArgumentNullException("journalEntries");

            // Adopt the journal entries instance and hook up for notifications

            m_journalEntries = journalEntries;

            // Both handlers keep this reversed copy and its IsCurrent flag in step with the
            // journal.
            m_journalEntries.CollectionChanged += m_journalEntries_CollectionChanged;
            m_journalEntries.CurrentChanged += m_journalEntries_CurrentChanged;

            // Populate for the first time

            RebuildItems();
            UpdateCurrentEntry();
        }

        #endregion

        #region ICollection<JournalEntryViewModel> Members

        /// <summary>
        /// Always throws a ReadOnlyException.
        /// </summary>
        /// <exception cref="ReadOnlyException">
        /// Always.
        /// </exception>
        public void Add(JournalEntryViewModel item)
        {
            throw new ReadOnlyException();
        }

        /// <summary>
        /// Always throws a ReadOnlyException.
        /// </summary>
        /// <exception cref="ReadOnlyException">
        /// Always.
        /// </exception>
        public void Clear()
        {
            throw new ReadOnlyException();
        }

        /// <summary>
        /// Determines whether the <see cref="JournalEntryViewModelCollection" /> contains a specific entry.
        /// </summary>
        /// <param name="item">
        /// The entry to locate in the <see cref="JournalEntryViewModelCollection" />.
        /// </param>
        /// <returns>
        /// true if item is found in the <see cref="JournalEntryViewModelCollection" />; otherwise, false.
        /// </returns>
        public bool Contains(JournalEntryViewModel item)
        {
            return m_viewModelEntries.Contains(item);
        }

        /// <summary>
        /// Copies the entire <see cref="JournalEntryViewModelCollection" /> to a compatible one-dimensional <see cref="JournalEntry" />
        /// array, starting at the specified index of the target array.
        /// </summary>
        /// <param name="array">
        /// The one-dimensional <see cref="JournalEntry" /> array that is the destination of the elements copied
        /// from the <see cref="JournalEntryViewModelCollection" /> The Array must have zero-based indexing.
        /// </param>
        /// <param name="arrayIndex">
        /// The zero-based index in array at which copying begins.
        /// </param>
        public void CopyTo(JournalEntryViewModel[] array, int arrayIndex)
        {
            m_viewModelEntries.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of JournalEntry objects contained in the <see cref="JournalEntryViewModelCollection" />.
        /// </summary>
        public int Count
        {
            get { return m_viewModelEntries.Count; }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="JournalEntryViewModelCollection" /> is read-only.
        /// </summary>
        /// <returns>
        /// true if the <see cref="JournalEntryViewModelCollection" /> is read-only; otherwise false.
        /// </returns>
        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// Always throws a ReadOnlyException.
        /// </summary>
        /// <exception cref="ReadOnlyException">
        /// Always.
        /// </exception>
        public bool Remove(JournalEntryViewModel item) 
        {
            throw new ReadOnlyException();
        }

        #endregion

        #region IEnumerable<JournalEntryViewModel> Members

        /// <summary>Returns an enumerator that iterates through the entires in the collection.</summary>
        /// <returns>
        /// An <see cref="IEnumerator{JournalEntryViewModel}" /> that can be used to iterate through the collection.
        /// </returns>
        /// <remarks>
        /// Returns references to the view model entries themselves, not references to copies.
        /// </remarks>
        public IEnumerator<JournalEntryViewModel> GetEnumerator()
        {
            return m_viewModelEntries.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>Returns an enumerator that iterates through the entires in the collection.</summary>
        /// <returns>
        /// An <see cref="IEnumerator" /> that can be used to iterate through the collection.
        /// </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_viewModelEntries.GetEnumerator();
        }

        #endregion

        #region INotifyCollectionChanged Members

        /// <summary>
        /// Occurs when the collection changes.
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

        #region Event Handlers

        private void m_journalEntries_CollectionChanged (object sender, NotifyCollectionChangedEventArgs e)
        {
            // In most cases, we map the event to a 1-to-1 representation onto our view models. However, one slight peculiarity
            // is that if we add to the journal, we do so at position 0 (the journal is reversed). Code below will need amending
            // if this class is ever used to view other types of collection!
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Only a single append at the journal's end is handled incrementally. It
                    // becomes an insert at view index 0. Any other add rebuilds the whole list.
                    if (e.NewItems.Count == 1 && e.NewStartingIndex == m_journalEntries.Count - 1)
                    {
                        // The correct behaviour when push new is to insert at 0, and do nothing to the current position (as it is the same item)
                        JournalEntryViewModel newItem = new JournalEntryViewModel((JournalEntry)e.NewItems[0], false);
                        // Created with IsCurrent false. The journal advances CurrentPosition after
                        // the Add event, and that triggers UpdateCurrentEntry to set the flag.
                        m_viewModelEntries.Insert(0, newItem);
                        OnCollectionChanged (new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem, 0));
                    }
                    else
                        RebuildItems();
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Removing the journal's last entry corresponds to view index 0. The index
                    // check works because the journal raises the event before it removes the
                    // entry, so Count - 1 is still the removed entry's index.
                    if (e.OldItems.Count == 1 && e.OldStartingIndex == m_journalEntries.Count - 1)
                    {
                        // The only case where we should be removing a journal entry is when forward navigations are removed due
                        // to another navigation to a new content, in which case the correct behaviour is to remove an entry
                        // from index 0.
                        JournalEntryViewModel legacyItem = m_viewModelEntries[0];
                        m_viewModelEntries.RemoveAt(0);
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, legacyItem, 0));
                    }
                    else
                        RebuildItems();
                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                case NotifyCollectionChangedAction.Reset:
                    RebuildItems();
                    break;
                default:
                    // An unrecognised action throws rather than leaving the view list out of step
                    // with the journal.
                    throw new UnexpectedEnumValueException("Action", (int) e.Action, typeof (NotifyCollectionChangedAction));
            }
        }

        private void m_journalEntries_CurrentChanged (object sender, EventArgs e)
        {
            UpdateCurrentEntry();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Clears the old flag first so that at most one item is ever marked current.
        /// </summary>
        private void UpdateCurrentEntry()
        {
            if (m_previousCurrentViewModel != null)
                m_previousCurrentViewModel.IsCurrent = false;

            // Current entry is reversed in this collection
            int revIndex = (m_viewModelEntries.Count - 1) - m_journalEntries.CurrentPosition;

            // A position of -1 gives revIndex = Count, which is out of range, so no item is
            // current. For example, with Count 4 and position 1, revIndex is 2.
            if (revIndex >= 0 && revIndex < m_viewModelEntries.Count)
                m_previousCurrentViewModel = m_viewModelEntries[revIndex];
            else
                m_previousCurrentViewModel = null;

            if (m_previousCurrentViewModel != null)
                m_previousCurrentViewModel.IsCurrent = true;
        }

        /// <summary>
        /// Called when the source journal entry collection is completely different (Amongst other things!).
        /// </summary>
        private void RebuildItems()
        {
            // Re-examine all journal entries, and create a view model to correspond to each one.
            // Note: Yes this duplicates them all, but we expect the volume of entries to be small anyway.
            List<JournalEntryViewModel> viewModelItems = new List<JournalEntryViewModel>();

            // New view models always start with IsCurrent false. UpdateCurrentEntry, called below,
            // reapplies the flag.
            foreach (JournalEntry entry in m_journalEntries)
                viewModelItems.Add(new JournalEntryViewModel(entry, false));

            // Reverse
            viewModelItems.Reverse();

            m_viewModelEntries = viewModelItems;

            // Reset is raised because the whole list instance has been replaced.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

            UpdateCurrentEntry();
        }
        #endregion
    }
}
