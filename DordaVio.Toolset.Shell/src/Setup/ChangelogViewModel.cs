/*
 * Presents a setup's changelog as one History of user and manufacturer entries, sorted by version
 * from highest to lowest. It also holds a pending user entry and a manufacturer entry to edit or
 * show. It subscribes to the setup changelog's two change events and, on each, rebuilds History
 * and the matching pending entry, so it must be disposed to unsubscribe. The copy commands put the
 * chosen entries' clipboard text on the clipboard; AdvancedCopy first runs the options dialog
 * through the injected displayer.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using Qualefen.UI;
using DordaVio.Toolset.Setups.Changelog;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    public sealed class ChangelogViewModel : DisposableNotifyPropertyChangedBase, IChangelogViewModel
    {
        #region Fields

        private readonly ISetupChangelog m_setupChangelog;
        private readonly IChangelogDialogDisplayer m_dialogDisplayer;

        private ManufacturerChangelogEntryViewModel m_pendingManufacturerEntry;
        private ChangelogEntryViewModel m_pendingUserEntry;

        #endregion // Fields

        #region Properties

        public ObservableCollection<IChangelogEntryViewModel> History { get; }
            = new ObservableCollection<IChangelogEntryViewModel>();

        #endregion // Properties

        #region Constructors

        public ChangelogViewModel(bool canEditManufacturerChangelog, bool isLocked, ISetupChangelog setupChangelog,
            IChangelogDialogDisplayer dialogDisplayer)
        {
            m_setupChangelog = setupChangelog ?? throw new ArgumentNullException(nameof(setupChangelog));
            m_dialogDisplayer = dialogDisplayer ?? throw new ArgumentNullException(nameof(dialogDisplayer));

            CanEditManufacturerChangelog = canEditManufacturerChangelog;
            // The manufacturer log is shown to anyone who may edit it, or when the setup is
            // locked. The user log is shown only to those who cannot edit the manufacturer log.
            DisplayManufacturerChangelog = canEditManufacturerChangelog || isLocked;

            CopyAllCommand = new SimpleCommand(CopyAll);
            AdvancedCopyCommand = new SimpleCommand(AdvancedCopy);

            m_setupChangelog.ManufacturerLogChanged += m_setupChangelog_ManufacturerLogChanged;
            m_setupChangelog.UserLogChanged += m_setupChangelog_UserLogChanged;

            // Both calls rebuild the whole History, so it is built twice during construction. The
            // second call also creates PendingUserEntry.
            SetManufacturerLogEntries();
            SetUserLogEntries();
        }

        #endregion // Constructors

        #region Disposal

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_setupChangelog.ManufacturerLogChanged -= m_setupChangelog_ManufacturerLogChanged;
                m_setupChangelog.UserLogChanged -= m_setupChangelog_UserLogChanged;
            }
        }

        #endregion

        #region Properties

        public bool DisplayUserChangelog => !CanEditManufacturerChangelog;

        public bool DisplayManufacturerChangelog { get; }

        public bool CanEditManufacturerChangelog { get; }

        public ManufacturerChangelogEntryViewModel PendingManufacturerEntry
        {
            get => m_pendingManufacturerEntry;
            private set
            {
                m_pendingManufacturerEntry = value;
                OnPropertyChanged(nameof(PendingManufacturerEntry));
            }
        }

        public ChangelogEntryViewModel PendingUserEntry
        {
            get => m_pendingUserEntry;
            private set
            {
                m_pendingUserEntry = value;
                OnPropertyChanged(nameof(PendingUserEntry));
            }
        }

        #endregion // Properties

        #region Commands

        public SimpleCommand CopyAllCommand { get; }

        private void CopyAll()
        {
            var builder = new StringBuilder();

            foreach (var entryViewModel in History)
            {
                // Each entry's text already ends with a line break, so this AppendLine adds a
                // blank line between entries.
                builder.AppendLine(entryViewModel.GetClipboardText(ChangelogClipboardOptions.All));
            }

            Clipboard.SetText(builder.ToString());
        }

        public SimpleCommand AdvancedCopyCommand { get; }

        private void AdvancedCopy()
        {
            // A new dialog view model is created each time, and its five part flags come from
            // saved settings. Nothing is copied unless the dialog ends with Copy.
            var viewModel = new AdvancedCopyChangelogViewModel(CanEditManufacturerChangelog);
            var result = m_dialogDisplayer.ShowAdvancedCopy(viewModel);

            if (result)
            {
                StringBuilder builder = new StringBuilder();
                ChangelogClipboardOptions options = viewModel.GetOptions();

                if (viewModel.CopyAll)
                {
                    foreach (var historyEntry in History)
                    {
                        builder.AppendLine(historyEntry.GetClipboardText(options));
                    }
                }
                else
                {
                    // An entry is copied when either its user version or its manufacturer version
                    // is among the selected numbers. Entries keep History order, not the order the
                    // numbers were typed. Example: selecting "2" copies both an entry with Version
                    // 2 and one with ManufacturerVersion 2.
                    var versions = viewModel.GetVersions().ToHashSet();

                    foreach (var historyEntry in History)
                    {
                        if (versions.Contains(historyEntry.Version) ||
                            versions.Contains(historyEntry.ManufacturerVersion))
                        {
                            builder.AppendLine(historyEntry.GetClipboardText(options));
                        }
                    }
                }

                Clipboard.SetText(builder.ToString());
            }
        }

        #endregion // Commands

        #region Methods

        private void SetManufacturerLogEntries()
        {
            UpdateHistory();

            // An editor gets a view model over the setup's pending manufacturer entry. Anyone else
            // sees the last entry of the manufacturer log, or null when that log is empty.
            if (CanEditManufacturerChangelog)
            {
                PendingManufacturerEntry =
                    new ManufacturerChangelogEntryViewModel(m_setupChangelog.PendingManufacturerEntry,
                        CanEditManufacturerChangelog);
            }
            else
            {
                PendingManufacturerEntry = m_setupChangelog.ManufacturerLog.Any()
                    ? new ManufacturerChangelogEntryViewModel(m_setupChangelog.ManufacturerLog.Last(),
                        CanEditManufacturerChangelog)
                    : null;
            }
        }

        private void SetUserLogEntries()
        {
            UpdateHistory();
            PendingUserEntry = new ChangelogEntryViewModel(m_setupChangelog.PendingUserEntry);
        }

        private void UpdateHistory()
        {
            History.Clear();

            // Sorted by manufacturer version, then by version, both from highest to lowest.
            // Example: entries (ManufacturerVersion 2, Version 0), (1, 5) and (1, 3) appear in
            // exactly that order.
            var entries = m_setupChangelog.UserLog.Concat(m_setupChangelog.ManufacturerLog)
                .OrderByDescending(x => x.ManufacturerVersion)
                .ThenByDescending(x => x.Version)
                .Select(CreateEntryViewModels);

            History.AddRange(entries);

            // Only the first entry in the sorted History starts expanded. New view models are
            // created on every rebuild, so earlier expanded states are lost.
            if (History.Any())
            {
                History[0].IsExpanded = true;
            }
        }

        private IChangelogEntryViewModel CreateEntryViewModels(ChangelogEntry changelogEntry)
        {
            // Manufacturer entries get the manufacturer view model along with the edit flag; every
            // other entry becomes a plain user entry view model.
            if (changelogEntry is ManufacturerChangelogEntry manufacturerChangelog)
            {
                return new ManufacturerChangelogEntryViewModel(manufacturerChangelog, CanEditManufacturerChangelog);
            }

            return new ChangelogEntryViewModel(changelogEntry);
        }

        private void m_setupChangelog_ManufacturerLogChanged(object sender, EventArgs e)
        {
            SetManufacturerLogEntries();
        }

        private void m_setupChangelog_UserLogChanged(object sender, EventArgs e)
        {
            SetUserLogEntries();
        }

        #endregion // Methods
    }
}
