using DordaVio.Toolset.Setups.Changelog;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A view model for a changelog entry.
    /// </summary>
    public sealed class ManufacturerChangelogEntryViewModel : BaseChangelogEntryViewModel<ManufacturerChangelogEntry>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ManufacturerChangelogEntryViewModel"/> class.
        /// </summary>
        /// <param name="entry">The <see cref="ManufacturerChangelogEntry"/> from which to obtain information.</param>
        /// <param name="canEditManufacturerChangelog">Does the current user have permission to edit the manufacturer changelog.</param>
        public ManufacturerChangelogEntryViewModel(ManufacturerChangelogEntry entry, bool canEditManufacturerChangelog) 
            : base(entry)
        {
            m_canEditManufacturerChangelog = canEditManufacturerChangelog;
        }

        /// <summary>
        /// Gets the private text of the entry.
        /// </summary>
        public string PrivateText
        {
            get { return Entry.PrivateText; }
            set
            {
                if (Entry.PrivateText != value)
                {
                    // The entry is updated before notifying, because LastModified is read from the
                    // entry and changes with the edit.
                    Entry.UpdatePrivateText(value);
                    OnPropertyChanged(nameof(PrivateText));
                    OnPropertyChanged(nameof(LastModified));
                }
            }
        }

        /// <summary>
        /// Customises how the text entry is set in the clipboard.
        /// </summary>
        /// <param name="options">The options for copying the entry to the clipboard.</param>
        /// <param name="builder">The output.</param>
        protected override void SetClipboardTextEntry(ChangelogClipboardOptions options, System.Text.StringBuilder builder)
        {
            // Users who can edit see both the public and the private text. Everyone else gets only
            // the public text and a different placeholder when it is empty.
            if (m_canEditManufacturerChangelog)
            {
                // Copy all of the "text" like fields from this entry.
                if (options.Text)
                {
                    // An empty field is written as a placeholder line, so each selected option
                    // still gives exactly one line.
                    builder.AppendLine(string.IsNullOrEmpty(Text) ? SetupResources.ChangelogViewModel_NoEntries : Text);
                }
                if (options.PrivateText)
                {
                    builder.AppendLine(string.IsNullOrEmpty(PrivateText) ? SetupResources.ChangelogViewModel_NoEntries : PrivateText);
                }
            }
            else
            {
                if (options.Text)
                {
                    builder.AppendLine(string.IsNullOrEmpty(Text) ? SetupResources.ChangelogViewModel_NoManufacturerEntries : Text);
                }
            }
        }
        
        private readonly bool m_canEditManufacturerChangelog;
    }
}
