using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Setups.Changelog
{
    /// <summary>
    ///   Represents the changelog of a setup.
    /// </summary>
    internal sealed class SetupChangelog : ISetupChangelog, IChangelog, IDisposable
    {
        /// <summary>
        ///   Initializes a new instance of the <see cref="SetupChangelog" /> class.
        /// </summary>
        /// <param name="changelog">The changelog the setup changelog is based on.</param>
        public SetupChangelog(IChangelog changelog)
        {
            if (changelog == null)
                throw new ArgumentNullException(nameof(changelog));

            PendingManufacturerEntry = changelog.PendingManufacturerEntry;
            // Edits to either pending entry mark the changelog as unsaved. Through these handlers
            // the entries hold references to this object until Dispose removes them.
            PendingManufacturerEntry.EntryChanged += PendingManufacturerEntry_EntryChanged;

            PendingUserEntry = changelog.PendingUserEntry;
            PendingUserEntry.EntryChanged += PendingUserEntry_EntryChanged;

            // ToList copies the entries into lists owned here, so Add and Reset do not change the
            // source changelog's logs.
            m_manufacturerLog = changelog.ManufacturerLog.ToList();
            m_userLog = changelog.UserLog.ToList();
        }

        /// <summary>
        ///   Performs application-defined tasks associated with freeing, releasing, or resetting
        ///   unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///   Performs application-defined tasks associated with freeing, releasing, or resetting
        ///   unmanaged resources.
        /// </summary>
        /// <param name="disposing">Indicates whether the object is being disposed.</param>
        private void Dispose(bool disposing)
        {
            // Removing a handler that is not attached does nothing, so calling Dispose more than
            // once is harmless.
            if (disposing)
            {
                PendingManufacturerEntry.EntryChanged -= PendingManufacturerEntry_EntryChanged;
                PendingUserEntry.EntryChanged -= PendingUserEntry_EntryChanged;
            }
        }

        /// <summary>
        ///   Saves whether the changelog has unsaved changes.
        /// </summary>
        private bool m_hasUnsavedChanges;

        /// <summary>
        ///   Gets or sets a value indicating whether the changelog has unsaved changes.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => m_hasUnsavedChanges;
            set
            {
                // The event is raised only on an actual change. Repeated edits while already
                // unsaved raise it once.
                if (m_hasUnsavedChanges == value)
                    return;

                m_hasUnsavedChanges = value;
                HasUnsavedChangesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        ///   Is raised whenever the value of <see cref="HasUnsavedChanges" /> changes.
        /// </summary>
        public event EventHandler HasUnsavedChangesChanged;

        /// <summary>
        ///   Gets the pending changelog entry for the manufacturer.
        /// </summary>
        public ManufacturerChangelogEntry PendingManufacturerEntry { get; }

        /// <summary>
        ///   The log of the manufacturer changelog change sets.
        /// </summary>
        private readonly List<ManufacturerChangelogEntry> m_manufacturerLog;

        /// <summary>
        ///   Gets the log of the manufacturer changelog change sets.
        /// </summary>
        public IEnumerable<ManufacturerChangelogEntry> ManufacturerLog => m_manufacturerLog;

        /// <summary>
        ///   Is raised when the value of the <see cref="ManufacturerLog" /> has changed.
        /// </summary>
        public event EventHandler ManufacturerLogChanged;

        /// <summary>
        ///   Gets the pending changelog entry for the user.
        /// </summary>
        public ChangelogEntry PendingUserEntry { get; }

        /// <summary>
        ///   The log of the user changelog change sets.
        /// </summary>
        private readonly List<ChangelogEntry> m_userLog;

        /// <summary>
        ///   Gets the log of the user changelog change sets.
        /// </summary>
        public IEnumerable<ChangelogEntry> UserLog => m_userLog;

        /// <summary>
        ///   Is raised when the value of the <see cref="UserLog" /> has changed.
        /// </summary>
        public event EventHandler UserLogChanged;

        /// <summary>
        ///   Handles a change of the <see cref="PendingManufacturerEntry" />.
        /// </summary>
        private void PendingManufacturerEntry_EntryChanged(object sender, EventArgs e)
        {
            // Only MarkAsSaved sets the flag back to false.
            HasUnsavedChanges = true;
        }

        /// <summary>
        ///   Handles a change of the <see cref="PendingUserEntry" />.
        /// </summary>
        private void PendingUserEntry_EntryChanged(object sender, EventArgs e)
        {
            HasUnsavedChanges = true;
        }

        /// <summary>
        ///   Adds a new manufacturer changelog entry using the pending manufacturer changelog entry.
        /// </summary>
        /// <param name="manufactureVersion">The used manufacturer version.</param>
        internal void AddManufactureLog(int manufactureVersion)
        {
            // The entry must be built before the pending texts are cleared below, or it would
            // commit empty texts.
            var log = new ManufacturerChangelogEntry(manufactureVersion, 0, PendingManufacturerEntry.Title,
                                                     PendingManufacturerEntry.Text, PendingManufacturerEntry.PrivateText);
            m_manufacturerLog.Add(log);

            // Committing to the log does not itself set HasUnsavedChanges. The flag changes only
            // through the pending entry handlers or MarkAsSaved.
            PendingManufacturerEntry.UpdateTitle(string.Empty);
            PendingManufacturerEntry.UpdateText(string.Empty);
            PendingManufacturerEntry.UpdatePrivateText(string.Empty);

            // Raised after the pending entry is cleared, so handlers see the new log and a blank
            // pending entry.
            ManufacturerLogChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///   Adds a new user changelog entry using the pending user changelog entry.
        /// </summary>
        /// <param name="manufactureVersion">The current manufacturer version.</param>
        /// <param name="userVersion">The used user version.</param>
        internal void AddUserLog(int manufactureVersion, int userVersion)
        {
            // The user entry records the manufacturer version it was made against together with
            // the user version.
            var log = new ChangelogEntry(manufactureVersion, userVersion, PendingUserEntry.Title, PendingUserEntry.Text);
            m_userLog.Add(log);

            PendingUserEntry.UpdateTitle(string.Empty);
            PendingUserEntry.UpdateText(string.Empty);

            UserLogChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///   Resets the logging.
        /// </summary>
        /// <param name="includeManufacturer">Indicates whether to reset the manufacturer log as well.</param>
        internal void Reset(bool includeManufacturer)
        {
            // The user part is always reset. The manufacturer part is reset only when
            // includeManufacturer is true.
            m_userLog.Clear();

            PendingUserEntry.UpdateTitle(string.Empty);
            PendingUserEntry.UpdateText(string.Empty);

            // Raised before the manufacturer part is reset, so handlers at this point still see
            // the old manufacturer log.
            UserLogChanged?.Invoke(this, EventArgs.Empty);

            if (!includeManufacturer)
                return;

            m_manufacturerLog.Clear();

            PendingManufacturerEntry.UpdateTitle(string.Empty);
            PendingManufacturerEntry.UpdateText(string.Empty);

            ManufacturerLogChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///   Marks the changelog as saved.
        /// </summary>
        internal void MarkAsSaved()
        {
            // Raises HasUnsavedChangesChanged only if there were unsaved changes.
            HasUnsavedChanges = false;
        }
    }
}
