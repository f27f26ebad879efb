/*
 * Presents a DeviceUpdatesService to the view. It keeps Updates as a list of
 * DeviceUpdateGroupViewModel wrappers that mirrors the service's own Updates collection. It
 * enables or disables the Download, Cancel, SelectAll and ClearSelection commands based on the
 * service state, the group selection and the parent's CanEditSettings. Command state is recomputed
 * when the service state changes, when the service collection changes, and when a child's
 * IsSelected changes, because the children call UpdateSelection on this object. This object owns
 * the wrappers and disposes them when they leave Updates and on Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Specialized;
using System.Collections.Generic;
using DordaVio.Toolset.Shell.GlobalSettings.Upgrade.DeviceUpdates;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade.ViewModels;

public sealed class DeviceUpdatesServiceViewModel : DisposableNotifyPropertyChangedBase
{
    internal DeviceUpdatesServiceViewModel(DeviceUpdatesService service, UpgradeSettingsViewModel parent)
    {
        m_parent = parent;

        Service = service;
        Service.StateChanged += Service_StateChanged;

        Service.Updates.CollectionChanged += Service_Updates_CollectionChanged;
        Updates.AddRange(Service.Updates.Select(u => new DeviceUpdateGroupViewModel(u, this)));
        AnyUpdates = Updates.Any(vm => vm.Group.AnyFilteredUpdates);

        // Download and Cancel start disabled and stay disabled until UpdateCommands first runs
        // after a state, collection or selection change.
        Download = new ParameterlessCommand(OnDownload) { IsExecuteDisabled = true };
        Cancel = new ParameterlessCommand(OnCancel) { IsExecuteDisabled = true };
        SelectAll = new ParameterlessCommand(OnSelectAll);
        ClearSelection = new ParameterlessCommand(OnClearSelection);
        OpenReleaseNotes = new ParameterCommand<DeviceUpdateGroup>(OnOpenReleaseNotes);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            Service.StateChanged -= Service_StateChanged;
            Service.Updates.CollectionChanged -= Service_Updates_CollectionChanged;
            // Disposes every child wrapper so each one detaches from its group's events.
            ClearAllUpdates();
        }
    }

    public DeviceUpdatesService Service
    {
        get;
    }

    public ObservableCollection<DeviceUpdateGroupViewModel> Updates { get; } = new();

    public ParameterlessCommand Download { get; }

    public ParameterlessCommand Cancel { get; }

    public ParameterlessCommand SelectAll { get; }

    public ParameterlessCommand ClearSelection { get; }

    public ParameterCommand<DeviceUpdateGroup> OpenReleaseNotes { get; }

    /// <summary>
    /// Only a real change raises both PropertyChanged and AnyUpdatesChanged.
    /// </summary>
    public bool AnyUpdates
    {
        get => m_anyUpdates;
        private set
        {
            if (m_anyUpdates != value)
            {
                m_anyUpdates = value;
                OnAnyUpdatesChanged();
            }
        }
    }

    public event EventHandler AnyUpdatesChanged;

    private readonly UpgradeSettingsViewModel m_parent;
    private bool m_anyUpdates;

    private void OnAnyUpdatesChanged()
    {
        OnPropertyChanged(nameof(AnyUpdates));
        AnyUpdatesChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler SelectionChanged;

    /// <summary>
    /// In the Checked state with at least one selected group that has filtered updates, Download is
    /// enabled and Cancel is disabled. During StartingDownload or Downloading, only Cancel is
    /// enabled. Any state other than the five listed throws.
    /// </summary>
    private void UpdateCommands()
    {
        bool download, cancel;
        switch (Service.State)
        {
            case DeviceUpdateState.Idle:
            case DeviceUpdateState.Checking:
                cancel = false;
                download = false;
                break;
            case DeviceUpdateState.Checked:
                cancel = false;
                download = Updates.Any(vm => vm.IsSelected && vm.Group.AnyFilteredUpdates);
                break;
            case DeviceUpdateState.StartingDownload:
            case DeviceUpdateState.Downloading:
                cancel = true;
                download = false;
                break;
            default:
                throw new UnexpectedEnumValueException("Service.State", (int)Service.State, typeof(DeviceUpdateState));
        }

        Cancel.IsExecuteDisabled = !cancel;
        Download.IsExecuteDisabled = !download;

        // Only groups with filtered updates count here. So SelectAll stays disabled once all such
        // groups are selected, even if a group without updates is still unselected.
        var displayedUpdates = Updates.Where(vm => vm.Group.AnyFilteredUpdates);

        var selectAllEnabled = m_parent.CanEditSettings && displayedUpdates.Any(u => !u.IsSelected);
        var selectNoneEnabled = m_parent.CanEditSettings && displayedUpdates.Any(u => u.IsSelected);

        SelectAll.IsExecuteDisabled = !selectAllEnabled;
        ClearSelection.IsExecuteDisabled = !selectNoneEnabled;
    }

    private void Service_StateChanged(object sender, EventArgs e)
    {
        UpdateCommands();
    }

    /// <summary>
    /// Replace appends the new wrappers at the end rather than at the old position. Reset disposes
    /// the old wrappers and rebuilds the whole list from Service.Updates.
    /// </summary>
    private void Service_Updates_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                Updates.AddRange(e.NewItems.Cast<DeviceUpdateGroup>().Select(u => new DeviceUpdateGroupViewModel(u, this)));
                break;
            case NotifyCollectionChangedAction.Remove:
                RemoveAllUpdates(vm => e.OldItems.Contains(vm.Group));
                break;
            case NotifyCollectionChangedAction.Replace:
                RemoveAllUpdates(vm => e.OldItems.Contains(vm.Group));
                Updates.AddRange(e.NewItems.Cast<DeviceUpdateGroup>().Select(u => new DeviceUpdateGroupViewModel(u, this)));
                break;
            case NotifyCollectionChangedAction.Reset:
                ClearAllUpdates();
                Updates.AddRange(Service.Updates.Select(u => new DeviceUpdateGroupViewModel(u, this)));
                break;
            case NotifyCollectionChangedAction.Move:
                // don't need to do anything
                break;
            default:
                throw new UnexpectedEnumValueException("e.Action", (int)e.Action, typeof(NotifyCollectionChangedAction));
        }

        // Runs after every handled action so that command states, SelectionChanged and AnyUpdates
        // reflect the new set of groups.
        UpdateSelection();
        AnyUpdates = Updates.Any(vm => vm.Group.AnyFilteredUpdates);
    }

    private void OnCancel()
    {
        Service.CancelUpdates();
    }

    private void OnDownload()
    {
        // These are deferred LINQ queries over Updates that are evaluated only when
        // Service.Download enumerates them. All three draw from the same selected groups that have
        // filtered updates.
        var updateGroups = Updates
            .Where(u => u.Group.AnyFilteredUpdates && u.IsSelected)
            .Select(vm => vm.Group);

        var deviceUpdates = updateGroups.SelectMany(u => u.FilteredFirmwareUpdates);
        var setups = updateGroups.SelectMany(u => u.Setups);
        var mergeFiles = updateGroups.SelectMany(u => u.MergeFiles);
        Service.Download(deviceUpdates, setups, mergeFiles);
    }

    private void OnSelectAll()
    {
        // Every wrapper is set, including groups without filtered updates. Each one whose value
        // actually changes triggers its own UpdateSelection call through the IsSelected setter.
        foreach (var update in Updates)
        {
            update.IsSelected = true;
        }
    }

    private void OnClearSelection()
    {
        foreach (var update in Updates)
        {
            update.IsSelected = false;
        }
    }

    private void OnOpenReleaseNotes(DeviceUpdateGroup group)
    {
        Service.OpenReleaseNotes(group);
    }

    internal void UpdateSelection()
    {
        UpdateCommands();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Recomputes command states, which also depend on m_parent.CanEditSettings, and raises
    /// SelectionChanged.
    /// </summary>
    internal void Refresh()
    {
        UpdateSelection();
    }

    private void RemoveAllUpdates(Func<DeviceUpdateGroupViewModel, bool> match)
    {
        // ToArray takes a snapshot of the matches first, because removing from Updates while the
        // Where query is still enumerating it would throw.
        foreach (var group in Updates.Where(match).ToArray())
        {
            Updates.Remove(group);
            group.Dispose();
        }
    }

    private void ClearAllUpdates()
    {
        foreach (var group in Updates)
        {
            group.Dispose();
        }
        // Disposes before clearing, because after Clear the wrappers can no longer be reached from
        // here.
        Updates.Clear();
    }
}
