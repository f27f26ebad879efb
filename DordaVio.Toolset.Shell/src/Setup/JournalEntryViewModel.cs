using System;
using System.ComponentModel;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Represents a view model for a navigation journal entry.
    /// </summary>
    public class JournalEntryViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// A single shared args instance is reused for every IsCurrent notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isCurrentPropertyChangedEventArgs = new PropertyChangedEventArgs("IsCurrent");

        private bool m_isCurrent;

        /// <summary>
        /// isCurrent goes through the property setter. During construction no handler can be
        /// attached yet, so only the field changes.
        /// </summary>
        public JournalEntryViewModel(JournalEntry info, bool isCurrent)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            Entry = info;
            IsCurrent = isCurrent;
        }

        /// <summary>
        /// A flag indicating whether this is the current item in the frame's journal.
        /// </summary>
        public bool IsCurrent
        {
            get { return m_isCurrent; }
            internal set
            {
                // Raises PropertyChanged only when the value actually changes.
                if (m_isCurrent != value)
                {
                    m_isCurrent = value;
                    OnPropertyChanged(s_isCurrentPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// The label for this item.
        /// </summary>
        public String Label
        {
            // Read through from the entry each time rather than copied.
            get { return Entry.Label; }
        }

        /// <summary>
        /// The underlying journal entry.
        /// </summary>
        internal JournalEntry Entry { get; private set; }
    }
}
