/*
 * Changelog entry view model for user entries, whose clipboard body is just the entry text.
 */
using System.Text;
using DordaVio.Toolset.Setups.Changelog;

namespace DordaVio.Toolset.Shell.Setup
{
    public sealed class ChangelogEntryViewModel : BaseChangelogEntryViewModel<ChangelogEntry>
    {
        #region Constructors

        public ChangelogEntryViewModel(ChangelogEntry entry) : base(entry)
        {
        }

        #endregion // Constructors

        #region Methods

        protected override void SetClipboardTextEntry(ChangelogClipboardOptions options,
            StringBuilder builder)
        {
            if (options.Text)
            {
                // Null or empty text is replaced by the no-entries resource message, so a selected
                // text part never gives an empty line.
                builder.AppendLine(string.IsNullOrEmpty(Text) ? SetupResources.ChangelogViewModel_NoEntries : Text);
            }
        }

        #endregion // Methods
    }
}
