using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A collection of journal entries.
    /// </summary>
    public interface IJournalEntryCollection : ICollection<JournalEntry>, IEnumerable<JournalEntry>,
        IEnumerable, INotifyCollectionChanged
    {
        /// <summary>
        /// The last added journal entry.
        /// </summary>
        JournalEntry CurrentItem { get; }

        /// <summary>
        /// The index of the last added journal entry.
        /// </summary>
        int CurrentPosition { get; }

        /// <summary>
        /// Gets the position of an entry in the journal, or -1 when it holds none.
        /// </summary>
        int IndexOf(JournalEntry item);

        /// <summary>
        /// When the last added journal entry has changed.
        /// </summary>
        event EventHandler CurrentChanged;
    }
}
