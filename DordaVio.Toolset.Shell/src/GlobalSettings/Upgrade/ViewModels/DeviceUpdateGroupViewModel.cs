/*
 * Wraps one DeviceUpdateGroup for the upgrade settings view. It passes on the group's
 * release-notes download status, builds a summary of the group's filtered firmware updates, setups
 * and merge files, and tracks whether the user has selected the group. The constructor subscribes
 * to four group events and turns each into a PropertyChanged notification, and Dispose detaches
 * the same four handlers. Changing IsSelected calls back into the owning
 * DeviceUpdatesServiceViewModel so it can re-evaluate its commands and announce the selection
 * change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Shell.GlobalSettings.Upgrade.DeviceUpdates;
using DordaVio.Toolset.Extensions;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade.ViewModels;

public sealed class DeviceUpdateGroupViewModel : DisposableNotifyPropertyChangedBase
{
    internal DeviceUpdateGroupViewModel(DeviceUpdateGroup group, DeviceUpdatesServiceViewModel parent)
    {
        m_parent = parent;

        Group = group;
        // Each of these four subscriptions has a matching removal in Dispose. While they are
        // attached, the group holds a reference to this view model through its event handlers.
        Group.FilteredFirmwareUpdatesChanged += Group_FilteredFirmwarUpdatesChanged;
        Group.IsServiceDownloadingReleaseNotesChanged += Group_IsServiceDownloadingReleaseNotesChanged;
        Group.ReleaseNotesDownloadProgressChanged += Group_ReleaseNotesDownloadProgressChanged;
        Group.ErrorDownloadingReleaseNotesChanged += Group_ErrorDownloadingReleaseNotesChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            Group.FilteredFirmwareUpdatesChanged -= Group_FilteredFirmwarUpdatesChanged;
            Group.IsServiceDownloadingReleaseNotesChanged -= Group_IsServiceDownloadingReleaseNotesChanged;
            Group.ReleaseNotesDownloadProgressChanged -= Group_ReleaseNotesDownloadProgressChanged;
            Group.ErrorDownloadingReleaseNotesChanged -= Group_ErrorDownloadingReleaseNotesChanged;
        }
    }

    public DeviceUpdateGroup Group
    {
        get;
    }

    public bool IsServiceDownloadingReleaseNotes => Group.IsServiceDownloadingReleaseNotes;

    public int ReleaseNotesDownloadProgress => Group.ReleaseNotesDownloadProgress;

    public bool ErrorDownloadingReleaseNotes => Group.ErrorDownloadingReleaseNotes;

    /// <summary>
    /// Setting the same value does nothing. A real change first raises this object's
    /// PropertyChanged, then asks the parent to recompute its command states and raise
    /// SelectionChanged.
    /// </summary>
    public bool IsSelected
    {
        get => m_isSelected;
        set
        {
            if (value != m_isSelected)
            {
                m_isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                m_parent.UpdateSelection();
            }
        }
    }

    /// <summary>
    /// With 3 filtered firmware updates, no setups and 2 merge files, this is the XFirmwareUpdates
    /// text formatted with 3 and the XMergeFiles text formatted with 2, joined by a comma and a
    /// space. A group with no filtered updates shows the NoUpdatesFound text instead.
    /// </summary>
    public string Description => Group.AnyFilteredUpdates
        ? String.Join(", ", DeviceUpdateComponents)
        : UpgradeResources.NoUpdatesFound;

    /// <summary>
    /// Lazily yields one formatted entry for each non-empty category, in the order firmware,
    /// setups, merge files, so empty categories are left out of the description.
    /// </summary>
    private IEnumerable<string> DeviceUpdateComponents
    {
        get
        {
            var firmwareUpdateCount = Group.FilteredFirmwareUpdates.Count();
            if (firmwareUpdateCount > 0)
            {
                yield return String.Format(UpgradeResources.XFirmwareUpdates, firmwareUpdateCount);
            }

            if (EnumerableExtensions.Any(Group.Setups))
            {
                yield return String.Format(UpgradeResources.XSetups, Group.Setups.Count);
            }

            if (EnumerableExtensions.Any(Group.MergeFiles))
            {
                yield return String.Format(UpgradeResources.XMergeFiles, Group.MergeFiles.Count);
            }
        }
    }

    private void Group_FilteredFirmwarUpdatesChanged(object sender, EventArgs e)
    {
        OnPropertyChanged("Description");
    }

    private void Group_IsServiceDownloadingReleaseNotesChanged(object sender, EventArgs e)
    {
        OnPropertyChanged(s_isServiceDownloadingReleaseNotesChangedEventArgs);
    }

    private void Group_ReleaseNotesDownloadProgressChanged(object sender, EventArgs e)
    {
        OnPropertyChanged(s_releaseNotesDownloadProgressChangedEventArgs);
    }

    private void Group_ErrorDownloadingReleaseNotesChanged(object sender, EventArgs e)
    {
        OnPropertyChanged(s_errorDownloadingReleaseNotesChangedEventArgs);
    }

    private bool m_isSelected;
    private readonly DeviceUpdatesServiceViewModel m_parent;

    /// <summary>
    /// Created once and reused for every forwarded notification, so raising these events allocates
    /// no new argument objects.
    /// </summary>
    private static readonly System.ComponentModel.PropertyChangedEventArgs s_isServiceDownloadingReleaseNotesChangedEventArgs = new(nameof(IsServiceDownloadingReleaseNotes));
    private static readonly System.ComponentModel.PropertyChangedEventArgs s_releaseNotesDownloadProgressChangedEventArgs = new(nameof(ReleaseNotesDownloadProgress));
    private static readonly System.ComponentModel.PropertyChangedEventArgs s_errorDownloadingReleaseNotesChangedEventArgs = new(nameof(ErrorDownloadingReleaseNotes));
}
