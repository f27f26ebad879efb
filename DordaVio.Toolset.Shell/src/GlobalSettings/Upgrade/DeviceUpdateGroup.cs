/*
 * Holds one named group of device updates: firmware releases, setup items and merge files, plus
 * release-note download status that the owning service sets. Firmware is exposed through a lazy
 * filter that asks the parent service whether each release passes, so the filtered sequence is
 * recomputed on every enumeration. After the service changes its filter criteria it calls
 * UpdateFiltering, which only raises FilteredFirmwareUpdatesChanged so listeners re-read the
 * sequence. Each status setter raises its own event only when the value actually changes.
 * AnyFilteredUpdates counts only filtered firmware while IsEmpty counts all firmware, so a group
 * whose releases are all filtered out and that has no setups or merge files reports
 * AnyFilteredUpdates false and IsEmpty false.
 */
namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DordaVio.Toolset.Shell.GlobalSettings.Upgrade.DeviceUpdates;

    /// <summary>
    ///    DeviceUpdateGroup
    /// </summary>
    public sealed class DeviceUpdateGroup
    {
        /// <summary>
        ///    m_parent
        /// </summary>
        private readonly DeviceUpdatesService m_parent;

        /// <summary>
        ///    DeviceUpdateGroup
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        internal DeviceUpdateGroup(DeviceUpdatesService parent, string name)
        {
            // The parent is kept so FilteredFirmwareUpdates can hand each release to
            // DoesFirmwareReleasePassFilter; it is not null-checked here, so a null parent only
            // fails when the filtered sequence is enumerated.
            m_parent = parent;
            Name = name;
        }

        /// <summary>
        ///    Name
        /// </summary>
        public string Name { get; }

        /// <summary>
        ///    FirmwareUpdates
        /// </summary>
        public List<DeviceFirmwareRelease> FirmwareUpdates { get; } = new List<DeviceFirmwareRelease>();

        /// <summary>
        ///    Setups
        /// </summary>
        public List<AdditionalItem> Setups { get; } = new List<AdditionalItem>();

        /// <summary>
        ///    MergeFiles
        /// </summary>
        public List<AdditionalItem> MergeFiles { get; } = new List<AdditionalItem>();

        /// <summary>
        ///    FilteredFirmwareUpdates
        /// </summary>
        public IEnumerable<DeviceFirmwareRelease> FilteredFirmwareUpdates =>
            FirmwareUpdates.Where(f => m_parent.DoesFirmwareReleasePassFilter(f));

        /// <summary>
        ///    FilteredFirmwareUpdatesChanged
        /// </summary>
        public event EventHandler FilteredFirmwareUpdatesChanged;

        /// <summary>
        ///    OnFilteredFirmwareUpdatesChanged
        /// </summary>
        /// <param name="args"></param>
        private void OnFilteredFirmwareUpdatesChanged(EventArgs args) =>
            FilteredFirmwareUpdatesChanged?.Invoke(this, args);

        /// <summary>
        ///    AnyFilteredUpdates
        /// </summary>
        public bool AnyFilteredUpdates =>
            FilteredFirmwareUpdates.Any() || Setups.Any() || MergeFiles.Any();

        /// <summary>
        ///    m_isServiceDownloadingReleaseNotes
        /// </summary>
        private bool m_isServiceDownloadingReleaseNotes;

        /// <summary>
        ///    IsServiceDownloadingReleaseNotes
        /// </summary>
        public bool IsServiceDownloadingReleaseNotes
        {
            get => m_isServiceDownloadingReleaseNotes;
            internal set
            {
                // Guarding on inequality means repeated assignments of the same flag, such as
                // setting true twice during one download, raise
                // IsServiceDownloadingReleaseNotesChanged only once.
                if (m_isServiceDownloadingReleaseNotes != value)
                {
                    m_isServiceDownloadingReleaseNotes = value;
                    // The field is written before the event is raised, so handlers that read
                    // IsServiceDownloadingReleaseNotes see the new value.
                    OnIsServiceDownloadingReleaseNotesChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        ///    IsServiceDownloadingReleaseNotesChanged
        /// </summary>
        public event EventHandler IsServiceDownloadingReleaseNotesChanged;

        /// <summary>
        ///    OnIsServiceDownloadingReleaseNotesChanged
        /// </summary>
        /// <param name="args"></param>
        private void OnIsServiceDownloadingReleaseNotesChanged(EventArgs args) =>
            IsServiceDownloadingReleaseNotesChanged?.Invoke(this, args);

        /// <summary>
        ///    m_releaseNotesDownloadProgress
        /// </summary>
        private int m_releaseNotesDownloadProgress;

        /// <summary>
        ///    ReleaseNotesDownloadProgress
        /// </summary>
        public int ReleaseNotesDownloadProgress
        {
            get => m_releaseNotesDownloadProgress;
            internal set
            {
                // Progress values are stored as given with no clamping; an event fires only when
                // the integer differs, so reporting 40 and then 40 again notifies once.
                if (m_releaseNotesDownloadProgress != value)
                {
                    m_releaseNotesDownloadProgress = value;
                    OnReleaseNotesDownloadProgressChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        ///    ReleaseNotesDownloadProgressChanged
        /// </summary>
        public event EventHandler ReleaseNotesDownloadProgressChanged;

        /// <summary>
        ///    OnReleaseNotesDownloadProgressChanged
        /// </summary>
        /// <param name="args"></param>
        private void OnReleaseNotesDownloadProgressChanged(EventArgs args) =>
            ReleaseNotesDownloadProgressChanged?.Invoke(this, args);

        /// <summary>
        ///    m_errorDownloadingReleaseNotes
        /// </summary>
        private bool m_errorDownloadingReleaseNotes;

        /// <summary>
        ///    ErrorDownloadingReleaseNotes
        /// </summary>
        public bool ErrorDownloadingReleaseNotes
        {
            get => m_errorDownloadingReleaseNotes;
            internal set
            {
                // Same change-only rule as the other status setters: clearing the error to false
                // after it was true raises ErrorDownloadingReleaseNotesChanged, while assigning
                // false when it is already false raises nothing.
                if (m_errorDownloadingReleaseNotes != value)
                {
                    m_errorDownloadingReleaseNotes = value;
                    OnErrorDownloadingReleaseNotesChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        ///    ErrorDownloadingReleaseNotesChanged
        /// </summary>
        public event EventHandler ErrorDownloadingReleaseNotesChanged;

        /// <summary>
        ///    OnErrorDownloadingReleaseNotesChanged
        /// </summary>
        /// <param name="args"></param>
        private void OnErrorDownloadingReleaseNotesChanged(EventArgs args) =>
            ErrorDownloadingReleaseNotesChanged?.Invoke(this, args);

        /// <summary>
        ///    IsEmpty
        /// </summary>
        internal bool IsEmpty => !FirmwareUpdates.Any() && !Setups.Any() && !MergeFiles.Any();

        /// <summary>
        ///    UpdateFiltering
        /// </summary>
        internal void UpdateFiltering() => OnFilteredFirmwareUpdatesChanged(EventArgs.Empty);
    }
}
