using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DordaVio;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Toolset.FileHandling;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Backup;
using DordaVio.Toolset.Setups.Favorite;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Shell.Devices;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.Shell.Setup.Comparison;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;
using DordaVio.Toolset.Shell.Setup.Tags;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Works under a SetupSectionViewModel parent, which owns OpenSetups, OpenSetupComparisons and
    /// the tabs; this class lists the repository files and asks the parent to open, save, close,
    /// navigate to or compare them rather than holding open setups itself.
    /// </summary>
    public sealed class SetupRepositoryViewModel
        : DisposableNotifyPropertyChangedBase, ISetupRepositoryViewModel, ITabContent
    {
        /// <summary>
        /// Property-change arguments are built once and reused for every notification, mostly for
        /// derived properties raised from UpdateCanExecuteSetupCommands and from the persisted
        /// setters below.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_changeSetupVariantToolTipPropertyChangedArgs =
            new PropertyChangedEventArgs(nameof(ChangeSetupVariantToolTip));

        private static readonly PropertyChangedEventArgs s_showAutoCodingDetailsChangedArgs =
            new PropertyChangedEventArgs(nameof(ShowAutoCodingDetails));

        private static readonly PropertyChangedEventArgs s_areSetupUpdatesAvailableChangedEventArgs =
            new PropertyChangedEventArgs(nameof(AreSetupUpdatesAvailable));

        private static readonly PropertyChangedEventArgs s_setupUpdateTextChangedEventArgs =
            new PropertyChangedEventArgs(nameof(SetupUpdateText));

        private static readonly PropertyChangedEventArgs s_prioritizeFavoritesChangedEventArgs =
            new PropertyChangedEventArgs(nameof(PrioritizeFavorites));

        private static readonly PropertyChangedEventArgs s_sortDirectionChangedEventArgs =
            new PropertyChangedEventArgs(nameof(SortDirection));

        private static readonly PropertyChangedEventArgs s_groupByChangedEventArgs =
            new PropertyChangedEventArgs(nameof(GroupBy));

        private static readonly PropertyChangedEventArgs s_columnOptionsChangedEventArgs =
            new PropertyChangedEventArgs(nameof(ColumnOptions));

        private static readonly PropertyChangedEventArgs s_tagsPropertyChangedArgs =
            new PropertyChangedEventArgs(nameof(Tags));

        private static readonly PropertyChangedEventArgs s_showUserVersionPropertyChangedArgs =
            new PropertyChangedEventArgs(nameof(ShowUserVersion));

        private static readonly PropertyChangedEventArgs s_showManufacturerVersionPropertyChangedArgs =
            new PropertyChangedEventArgs(nameof(ShowManufacturerVersion));

        /// <summary>
        /// The import dialog accepts package files and .pds files; ImportFile sends .pds files to
        /// the PDS decoding path and everything else to AddSetup. The export filter offers only the
        /// package extension.
        /// </summary>
        private static readonly string s_ImportDialogSetupPackageFilter =
            $"Lorlaria Toolset Setups|*{MetadataPackage.FileExtensionWithPeriod}|PDS Files|*.pds";

        private static readonly string s_ExportDialogSetupPackageFilter =
            $"Lorlaria Toolset Setups|*{MetadataPackage.FileExtensionWithPeriod}";

        /// <summary>
        /// Every dependency is required and checked for null before anything is subscribed, so a
        /// failing check throws before any handler is attached to the parent, the comms manager or
        /// the metadata cache.
        /// </summary>
        internal SetupRepositoryViewModel(
            SetupSectionViewModel parent, Metadata.MetadataCache cache, IDeviceNameCache nameCache,
            ICommsManager commsManager,
            ICurrentApplicationWrapper currentApplicationWrapper,
            IStyledMessageBoxHelper styledMessageBoxHelper,
            ISetupComparer setupComparer,
            IAutoSetupBackupFactory setupBackup,
            IDismissedSetupUpdatesCache dismissedUpdates,
            ITagsDialogDisplayer tagsDialogDisplayer,
            IFavoriteSetups favoriteSetups,
            ISetupsColumnOptionsDisplayer columnOptionsDisplayer,
            IManageSetupVersionsDisplayer manageSetupVersionsDisplayer,
            ISetupVersionControl setupVersionControl,
            IFileDialogDisplayer fileDialogDisplayer,
            IChangelogDialogDisplayer changelogDialogDisplayer,
            ISetupComparisonDialogDisplayer setupComparisonDialogDisplayer,
            ITagColorCache tagColorCache)
        {
            if (parent == null)
                throw new ArgumentNullException(nameof(parent));

            if (cache == null)
                throw new ArgumentNullException(nameof(cache));

            if(nameCache == null)
                throw new ArgumentNullException(nameof(nameCache));

            if (commsManager == null)
                throw new ArgumentNullException(nameof(commsManager));

            if (currentApplicationWrapper == null)
                throw new ArgumentNullException(nameof(currentApplicationWrapper));

            if (styledMessageBoxHelper == null)
                throw new ArgumentNullException(nameof(styledMessageBoxHelper));

            if (setupComparer == null)
                throw new ArgumentNullException(nameof(setupComparer));

            if (setupBackup == null)
                throw new ArgumentNullException(nameof(setupBackup));

            if (dismissedUpdates == null)
                throw new ArgumentNullException(nameof(dismissedUpdates));

            if(tagsDialogDisplayer == null)
                throw new ArgumentNullException(nameof(tagsDialogDisplayer));

            if (favoriteSetups == null)
                throw new ArgumentNullException(nameof(favoriteSetups));

            if(columnOptionsDisplayer == null)
                throw new ArgumentNullException(nameof(columnOptionsDisplayer));

            if(manageSetupVersionsDisplayer == null)
                throw new ArgumentNullException(nameof(manageSetupVersionsDisplayer));

            if (setupVersionControl == null)
                throw new ArgumentNullException(nameof(setupVersionControl));

            if(fileDialogDisplayer == null)
                throw new ArgumentNullException(nameof(fileDialogDisplayer));

            if(changelogDialogDisplayer == null)
                throw new ArgumentNullException(nameof(changelogDialogDisplayer));

            if(setupComparisonDialogDisplayer == null)
                throw new ArgumentNullException(nameof(setupComparisonDialogDisplayer));

            if(tagColorCache == null)
                throw new ArgumentNullException(nameof(tagColorCache));

            m_parent = parent;
            // Keeps each entry's open/closed mark in step with the parent's open setups, and
            // command availability in step with open comparisons; both handlers are removed again
            // in Dispose.
            m_parent.OpenSetups.CollectionChanged += m_parent_OpenSetups_CollectionChanged;
            m_parent.OpenSetupComparisons.CollectionChanged += m_parent_OpenSetupComparisons_CollectionChanged;

            m_metadataCache = cache;
            m_deviceNameCache = nameCache;
            m_commsManager = commsManager;
            m_currentApplicationWrapper = currentApplicationWrapper;
            m_styledMessageBoxHelper = styledMessageBoxHelper;
            m_setupComparer = setupComparer;
            m_setupBackup = setupBackup;
            m_dismissedUpdates = dismissedUpdates;
            m_tagsDialogDisplayer = tagsDialogDisplayer;
            m_favoriteSetups = favoriteSetups;
            m_columnOptionsDisplayer = columnOptionsDisplayer;
            m_manageSetupVersionsDisplayer = manageSetupVersionsDisplayer;
            m_setupVersionControl = setupVersionControl;
            m_fileDialogDisplayer = fileDialogDisplayer;
            m_changelogDialogDisplayer = changelogDialogDisplayer;
            m_setupComparisonDialogDisplayer = setupComparisonDialogDisplayer;
            m_tagColorCache = tagColorCache;
            // The owner window for message boxes is captured once here, so dialogs raised through
            // m_ownerWindow stay parented to the window that was main when this instance was
            // built.
            m_ownerWindow = m_currentApplicationWrapper.MainWindow;

            // Each command wraps a private method; their enabled state is set elsewhere, by
            // UpdateCanExecuteSetupCommands, UpdateCanReadSetup and the expand/collapse helpers.
            ReadSetupCommand = new ParameterlessCommand(ReadSetup);
            ImportSetupCommand = new ParameterlessCommand(ImportSetup);
            OpenSetupsCommand = new ParameterlessCommand(OpenSetups);
            DeleteSetupsCommand = new ParameterlessCommand(DeleteSetups);
            RenameSetupCommand = new ParameterlessCommand(RenameSetup);
            DuplicateSetupsCommand = new ParameterlessCommand(DuplicateSetups);
            ExportSetupCommand = new ParameterlessCommand(ExportSetup);
            ChangeSetupVariantCommand = new ParameterlessCommand(ChangeSetupVariant);
            ChangeMetadataCommand = new ParameterlessCommand(ChangeMetadata);
            CompareSetupsCommand = new ParameterlessCommand(CompareSetups);
            RefreshSetupsCommand = new ParameterlessCommand(RefreshSetups);
            ApplyMergeFileCommand = new ParameterlessCommand(ApplyMergeFile);
            ShowCreateSetupWindowCommand = new ParameterlessCommand(ShowCreateSetupWindow);
            DismissNotificationCommand = new ParameterlessCommand(DismissNotification);
            IgnoreCurrentMetadataUpdatesCommand = new ParameterlessCommand(IgnoreCurrentMetadataUpdates);
            IgnoreAllMetadataUpdatesCommand = new ParameterlessCommand(IgnoreAllMetadataUpdates);
            IgnoreCurrentModelUpdatesCommand = new ParameterlessCommand(IgnoreCurrentModelUpdates);
            IgnoreAllModelUpdatesCommand = new ParameterlessCommand(IgnoreAllModelUpdates);
            EditSetupTagsCommand = new ParameterlessCommand(EditSetupTags);
            ShowColumnOptionsCommand = new ParameterlessCommand(ShowColumnOptions);
            ManageSetupVersionsCommand = new ParameterlessCommand(ManageSetupVersions);
            ToggleGroupCommand = new ParameterCommand<object>(ToggleGroup);
            ExpandAllCommand = new ParameterlessCommand(ExpandAll);
            CollapseAllCommand = new ParameterlessCommand(CollapseAll);

            // Changing detaches the CanReadChanged handler from the outgoing device and Changed
            // attaches it to the new one; the direct call covers a device that is already active
            // when this instance is built.
            m_commsManager.ActiveDeviceChanged += m_commsManager_ActiveDeviceChanged;
            m_commsManager.ActiveDeviceChanging += m_commsManager_ActiveDeviceChanging;
            HookUpToDevice();

            m_changelogHistoryItem = new ChangelogHistoryMenuItem();
            m_sideViewModel = new SideMenuViewModel();
            m_sideViewModel.Items.Add(m_changelogHistoryItem);

            // FilterChanged is marshalled to the dispatcher in Filter_FilterChanged; the tags
            // filter view model works on the filter's TagsFilter part, so tag choices reach the
            // same IsMatch test.
            m_setupFilter = new SetupFilter();
            m_setupFilter.FilterChanged += Filter_FilterChanged;
            m_tagsFilterViewModel = new TagsFilterViewModel(m_setupFilter.TagsFilter);
            m_columnOptions = new SetupsColumnOptions();

            // SetupsInRepository holds current files and, while ShowArchivedVersions is on,
            // archived versions too; the default view over it adds filtering, grouping and sorting
            // without copying items.
            SetupsInRepository = new ObservableCollection<SetupInRepositoryViewModel>();
            m_setupsInRepositoryView =
                (ListCollectionView) CollectionViewSource.GetDefaultView(SetupsInRepository);
            // Live shaping makes the view re-sort, re-group or re-filter an item when one of the
            // listed properties changes, so renames, favourite toggles and tag edits show without
            // a manual Refresh. Properties not listed, such as DeviceName or LastModifiedWeek,
            // only take effect on the next Refresh.
            m_setupsInRepositoryView.Filter = DoesSetupPassFilter;
            m_setupsInRepositoryView.IsLiveSorting = true;
            m_setupsInRepositoryView.IsLiveGrouping = true;
            m_setupsInRepositoryView.IsLiveFiltering = true;
            m_setupsInRepositoryView.LiveSortingProperties.Add(nameof(SetupInRepositoryViewModel.IsFavorite));
            m_setupsInRepositoryView.LiveSortingProperties.Add(nameof(SetupInRepositoryViewModel.Name));
            m_setupsInRepositoryView.LiveGroupingProperties.Add(nameof(SetupInRepositoryViewModel.IsFavorite));
            m_setupsInRepositoryView.LiveGroupingProperties.Add(nameof(SetupInRepositoryViewModel.Name));
            m_setupsInRepositoryView.LiveGroupingProperties.Add(nameof(SetupInRepositoryViewModel.Tags));
            m_setupsInRepositoryView.LiveFilteringProperties.Add(nameof(SetupInRepositoryViewModel.Name));
            m_setupsInRepositoryView.LiveFilteringProperties.Add(nameof(SetupInRepositoryViewModel.Tags));
            // Creating a setup needs some cached metadata, so the command starts disabled when the
            // cache has no keys; m_metadataCache_MetadataAdded enables it once metadata arrives.
            ShowCreateSetupWindowCommand.IsExecuteDisabled =
                !m_metadataCache.GetCachedMetadataKeys().Any();
            m_metadataCache.MetadataAdded += m_metadataCache_MetadataAdded;
            m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadataChanged +=
                m_metadataCache_MetadataOptions_AutomaticallyUpdateMetadataChanged;

            // Both due time and period are Infinite, so the timer stays idle until a watcher event
            // calls Change; it then fires once on a thread-pool thread with this instance as its
            // state.
            m_fileChangedTimer = new Timer(
                OnFileChangedTimer, this, Timeout.Infinite, Timeout.Infinite);

            // Watches only files with the package extension directly in the setups directory, the
            // same scope CreateSetupsInRepository reads.
            m_fileSystemWatcher = new FileSystemWatcher(SetupSectionViewModel.SetupsDirectory, "*" + MetadataPackage.FileExtensionWithPeriod)
                                       {
                                           EnableRaisingEvents = true,
                                           IncludeSubdirectories = false
                                       };
            // Adding Attributes to the notify filter makes attribute-only changes, such as a file
            // turning read-only, raise Changed, so the entry is rebuilt and the new attributes are
            // seen.
            m_fileSystemWatcher.NotifyFilter |= NotifyFilters.Attributes;
            m_fileSystemWatcher.Changed += m_fileSystemWatcher_Changed;
            m_fileSystemWatcher.Created += m_fileSystemWatcher_Created;
            m_fileSystemWatcher.Deleted += m_fileSystemWatcher_Deleted;
            m_fileSystemWatcher.Renamed += m_fileSystemWatcher_Renamed;
            // Every selection change re-evaluates which commands are enabled.
            SelectedSetups.CollectionChanged += SelectedSetups_CollectionChanged;
        }

        /// <summary>
        /// Tears down the file watcher and timer first so no new file events are queued, then
        /// removes event subscriptions, persists collapsed groups and the selected paths, and
        /// disposes all entries. File-event callbacks already queued on the dispatcher check
        /// IsDisposed and return.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_changelogHistoryItem != null)
                {
                    m_changelogHistoryItem.Dispose();
                    m_changelogHistoryItem = null;
                }

                if (m_fileSystemWatcher != null)
                {
                    // Handlers are removed before the watcher is disposed, so events raised from
                    // here on no longer reach this instance.
                    m_fileSystemWatcher.Changed -= m_fileSystemWatcher_Changed;
                    m_fileSystemWatcher.Created -= m_fileSystemWatcher_Created;
                    m_fileSystemWatcher.Deleted -= m_fileSystemWatcher_Deleted;
                    m_fileSystemWatcher.Renamed -= m_fileSystemWatcher_Renamed;
                    m_fileSystemWatcher.Dispose();
                    m_fileSystemWatcher = null;
                }

                if (m_fileChangedTimer != null)
                {
                    m_fileChangedTimer.Dispose();
                    m_fileChangedTimer = null;
                }

                SelectedSetups.CollectionChanged -= SelectedSetups_CollectionChanged;
                m_parent.OpenSetups.CollectionChanged -= m_parent_OpenSetups_CollectionChanged;
                m_parent.OpenSetupComparisons.CollectionChanged -= m_parent_OpenSetupComparisons_CollectionChanged;
                m_commsManager.ActiveDeviceChanged -= m_commsManager_ActiveDeviceChanged;
                m_commsManager.ActiveDeviceChanging -= m_commsManager_ActiveDeviceChanging;
                UnhookFromDevice();
                m_metadataCache.MetadataAdded -= m_metadataCache_MetadataAdded;
                m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadataChanged -=
                    m_metadataCache_MetadataOptions_AutomaticallyUpdateMetadataChanged;

                if (m_setupFilter != null)
                {
                    m_setupFilter.FilterChanged -= Filter_FilterChanged;
                    m_setupFilter.Dispose();
                    m_setupFilter = null;
                }

                if(m_tagsFilterViewModel != null)
                {
                    m_tagsFilterViewModel.Dispose();
                    m_tagsFilterViewModel = null;
                }

                // Only the collapsed set of the current GroupBy is saved, since CollapsedGroups
                // returns the cache for that grouping alone.
                CollapsedSetupGroupPersistence.Save(CollapsedGroups);

                // The selected file paths go into settings so the next CreateSetupsInRepository
                // can reselect them; that method clears the setting once it has used it.
                var selectedSetups = new System.Collections.Specialized.StringCollection();
                selectedSetups.AddRange(SelectedSetups.Select(x => x.FilePath).ToArray());
                Settings.Default.LastSelectedSetups = selectedSetups;
                Settings.Default.Save();

                // Entry view models are owned by this class and disposed here before the
                // collection is emptied.
                foreach (var setupInRepositoryViewModel in SetupsInRepository)
                    setupInRepositoryViewModel.Dispose();

                SetupsInRepository.Clear();
            }
        }

        /// <summary>
        ///     Reads model data and adds it to the list of models.
        /// </summary>
        public void Initialize()
        {
            // Loads the files only once; later reloads go through RefreshSetupsCommand, which
            // calls CreateSetupsInRepository directly.
            if (!m_initialized)
            {
                CreateSetupsInRepository();
                m_initialized = true;
            }
        }

        /// <summary>
        /// Performs operations that should only be done when the view is ready to be presented.
        /// </summary>
        public void Present()
        {
            // Grouping is applied here rather than in Initialize because LoadCollapsedGroups reads
            // the view's Groups, which are null until group descriptions are in place; the flag
            // makes repeated calls harmless.
            if (!m_presented)
            {
                UpdateGroupingAndSorting();
                LoadCollapsedGroups();
                m_presented = true;
            }
        }

        #region ISetupRepositoryViewModel Members

        /// <summary>
        /// Read from user settings on each access; PromptChangeMetadata and the enabled state of
        /// ChangeMetadataCommand both depend on it.
        /// </summary>
        public bool AllowSetupUpdates
            => Settings.Default.AllowSetupUpdates;

        public ISetupFilter Filter
            => m_setupFilter;

        /// <summary>
        /// Bound to the view's selection. Several commands read SelectedSetups[0], Single() or
        /// Last(), relying on UpdateCanExecuteSetupCommands having disabled them for selections of
        /// the wrong size or state.
        /// </summary>
        public ObservableCollection<SetupInRepositoryViewModel> SelectedSetups
        {
            get;
        } = new ObservableCollection<SetupInRepositoryViewModel>();

        public ObservableCollection<SetupInRepositoryViewModel> SetupsInRepository
        {
            get;
        }

        public string ChangeSetupVariantToolTip
        {
            // Only one case gives the disabled text: exactly one setup selected, its protection
            // codes match and IsLicenseValid is false, in which case LicenseStatus is formatted
            // into it. No selection, several selected, or non-matching codes all give the enabled
            // text.
            get
            {
                SetupInRepositoryViewModel selectedSetup =
                    SelectedSetups.Count() == 1 ? SelectedSetups.First() : null;
                string tooltip;

                if (selectedSetup == null || !selectedSetup.ProtectionCodesMatch)
                {
                    tooltip = SetupResources.ToolTip_ChangeSetupVariant_Enabled;
                }
                else
                {
                    if (!selectedSetup.IsLicenseValid)
                    {
                        tooltip =
                            string.Format(CultureInfo.CurrentCulture,
                                          SetupResources.ToolTip_ChangeSetupVariant_Disabled, selectedSetup.LicenseStatus);
                    }
                    else
                    {
                        tooltip = SetupResources.ToolTip_ChangeSetupVariant_Enabled;
                    }
                }

                return tooltip;
            }
        }

        public bool ShowAutoCodingDetails
        {
            get
            {
                // True when any entry, archived ones included, has an auto-coding metadata key;
                // UpdateCanExecuteSetupCommands raises its change so dependent columns can appear
                // or hide.
                return SetupsInRepository.Any(s => s.MetadataKey != null && s.MetadataKey.IsAutoCoding);
            }
        }

        public bool AreSetupUpdatesAvailable
        {
            get
            {
                return m_areSetupUpdatesAvailable;
            }
            // Raises both the property notification and AreSetupUpdatesAvailableChanged, and only
            // when the value actually changes.
            private set
            {
                if (value != m_areSetupUpdatesAvailable)
                {
                    m_areSetupUpdatesAvailable = value;
                    OnAreSetupUpdatesAvailableChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler AreSetupUpdatesAvailableChanged;

        private void OnAreSetupUpdatesAvailableChanged(EventArgs e)
        {
            OnPropertyChanged(s_areSetupUpdatesAvailableChangedEventArgs);
            AreSetupUpdatesAvailableChanged?.Invoke(this, e);
        }

        public string SetupUpdateText
        {
            get
            {
                return m_setupUpdateText;
            }
            private set
            {
                if (value != m_setupUpdateText)
                {
                    m_setupUpdateText = value;
                    OnPropertyChanged(s_setupUpdateTextChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Persisted to settings at once; a change rebuilds grouping and sorting because the
        /// IsFavorite sort key is only used when nothing is grouped and archived versions are
        /// hidden.
        /// </summary>
        public bool PrioritizeFavorites
        {
            get
            {
                return Settings.Default.PrioritizeFavorites;
            }
            set
            {
                if (Settings.Default.PrioritizeFavorites != value)
                {
                    Settings.Default.PrioritizeFavorites = value;
                    Settings.Default.Save();
                    OnPropertyChanged(s_prioritizeFavoritesChangedEventArgs);
                    UpdateGroupingAndSorting();
                }
            }
        }

        /// <summary>
        /// Read straight from the metadata cache options; listeners learn of changes through
        /// AutomaticallyUpdateMetadataChanged, which re-raises the cache's own event with this
        /// instance as sender.
        /// </summary>
        public bool AutomaticallyUpdateMetdata
        {
            get
            {
                return m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadata;
            }
        }

        public event EventHandler AutomaticallyUpdateMetadataChanged;

        public ITagsFilterViewModel TagsFilterViewModel
        {
            get
            {
                return m_tagsFilterViewModel;
            }
        }

        /// <summary>
        /// Gets a collection containing the group values that are currently collapsed.
        /// </summary>
        public ObservableCollection<object> CollapsedGroups
        {
            // Each grouping mode keeps its own collapsed set, so switching GroupBy returns a
            // different collection; UpdateGroupingAndSorting raises a change for this property so
            // bindings fetch the new one.
            get
            {
                return GetGroupingCache(GroupBy);
            }
        }

        public SetupGrouping GroupBy
        {
            get
            {
                return Settings.Default.SetupGrouping;
            }
            set
            {
                // Persisted immediately; OnGroupByChanged rebuilds the group descriptions and sort
                // keys for the new mode.
                if (Settings.Default.SetupGrouping != value)
                {
                    Settings.Default.SetupGrouping = value;
                    Settings.Default.Save();
                    OnGroupByChanged();
                }
            }
        }

        /// <summary>
        /// Only the order of groups depends on this; OnSortDirectionChanged swaps the group
        /// comparers without rebuilding the group descriptions.
        /// </summary>
        public SortDirection SortDirection
        {
            get
            {
                return Settings.Default.SetupSortDirection;
            }
            set
            {
                if (Settings.Default.SetupSortDirection != value)
                {
                    Settings.Default.SetupSortDirection = value;
                    Settings.Default.Save();
                    OnSortDirectionChanged();
                }
            }
        }

        public ISetupsColumnOptions ColumnOptions
        {
            get
            {
                return m_columnOptions;
            }
            private set
            {
                if (m_columnOptions != value)
                {
                    m_columnOptions = value;
                    OnPropertyChanged(s_columnOptionsChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Returns the later of the stored dismissal time and now minus
        /// SetupUpdatePromptTimeoutDays. With a 7-day timeout, a dismissal 2 days ago is returned
        /// as is, while one 10 days ago yields now minus 7 days. CheckForSetupUpdates reports
        /// updates only when metadata was imported after this time.
        /// </summary>
        private DateTime SetupUpdatePromptDismissalTime
        {
            get
            {
                var oldest = DateTime.UtcNow.AddDays(-Settings.Default.SetupUpdatePromptTimeoutDays);
                _ = Settings.Default.SetupUpdatePromptDismissalTime;
                if (Settings.Default.SetupUpdatePromptDismissalTime > oldest)
                {
                    oldest = Settings.Default.SetupUpdatePromptDismissalTime;
                }
                return oldest;
            }
            set
            {
                // Saving and rechecking happen only when the stored value changes; the getter can
                // still return a different value, because it never returns a time earlier than the
                // timeout window.
                if (value != Settings.Default.SetupUpdatePromptDismissalTime)
                {
                    Settings.Default.SetupUpdatePromptDismissalTime = value;
                    Settings.Default.Save();
                    CheckForSetupUpdates();
                }
            }
        }

        /// <summary>
        /// The distinct tags across all entries, rebuilt by PopulateTags; Set raises the
        /// notification when the list is replaced.
        /// </summary>
        public IEnumerable<string> Tags
        {
            get
            {
                return m_tags;
            }
            private set
            {
                Set(s_tagsPropertyChangedArgs, ref m_tags, value);
            }
        }

        public ISideMenuViewModel SideViewModel
        {
            get
            {
                return m_sideViewModel;
            }
        }

        public bool ShowUserVersion
        {
            // Version columns are shown only when some entry has a positive version;
            // TryUpdateSetupVersionHistory uses the same greater-than-zero test to decide whether
            // a version is saved.
            get { return SetupsInRepository.Any(x => x.Version > 0); }
        }

        public bool ShowManufacturerVersion
        {
            get { return SetupsInRepository.Any(x => x.ManufacturerVersion > 0); }
        }

        /// <summary>
        /// Not persisted. Toggling it rebuilds archived entries and regroups, since showing
        /// archived versions forces grouping by setup name.
        /// </summary>
        public bool ShowArchivedVersions
        {
            get
            {
                return m_showArchivedSetupVersions;
            }
            set
            {
                if (m_showArchivedSetupVersions != value)
                {
                    m_showArchivedSetupVersions = value;
                    OnPropertyChanged(nameof(ShowArchivedVersions));
                    OnShowArchivedVersionsChanged();
                }
            }
        }

        private void OnShowArchivedVersionsChanged()
        {
            RefreshArchivedVersionsIfRequired();
            OnGroupByChanged();
        }

        /// <summary>
        /// Rebuilds archived entries rather than diffing them: current archived entries are
        /// captured first, fresh ones are added when the option is on, then the captured ones are
        /// removed and disposed. With the option on and 3 archived entries, 3 new ones replace
        /// them; with it off, the 3 are just removed. The follow-up refreshes run only if something
        /// was removed or added.
        /// </summary>
        private void RefreshArchivedVersionsIfRequired()
        {
            using (new OverrideCursor(Cursors.Wait))
            {
                var archivedVersions = SetupsInRepository.Where(x => x.IsArchivedVersion).ToList();
                var archivedVersionRemoved = archivedVersions.Any();

                if (ShowArchivedVersions)
                {
                    CreateArchivedSetupsInRepository();
                    archivedVersionRemoved = true;
                }

                foreach (var archivedVersion in
                        archivedVersions)
                {
                    SetupsInRepository.Remove(archivedVersion);
                    archivedVersion.Dispose();
                }

                if (archivedVersionRemoved)
                {
                    RefreshWhichSetupsAreOpen();
                    UpdateCanExecuteSetupCommands();
                    PopulateTags();
                }
            }
        }

        /// <summary>
        /// For each current setup name, asks version control for the stored version file paths and
        /// adds each as an archived entry. Names are copied with ToArray first because the loop
        /// adds to SetupsInRepository, which would otherwise break the enumeration.
        /// </summary>
        private void CreateArchivedSetupsInRepository()
        {
            if (!ShowArchivedVersions)
                return;

            var setupNames = SetupsInRepository.Where(x => !x.IsArchivedVersion).Select(x => x.Name).ToArray();

            foreach (var setupName in
                    setupNames)
            {
                foreach (var setup in
                        m_setupVersionControl.GetStoredSetupVersions(setupName))
                {
                    var m = CreateArchivedVersion(setup);
                    SetupsInRepository.Add(m);
                }
            }
        }

        /// <summary>
        /// Also handed to ManageSetupVersionsViewModel as the factory for archived entries.
        /// </summary>
        private SetupInRepositoryViewModel CreateArchivedVersion(string filePath)
        {
            return new SetupInRepositoryViewModel(
                this, filePath, true, m_deviceNameCache, m_metadataCache, m_dismissedUpdates, m_favoriteSetups,
                m_changelogDialogDisplayer, m_tagColorCache);
        }

        /// <summary>
        /// Full reload from disk: every package file found gets a fresh entry, which is reselected
        /// when its path is in the list built below. The old entries are disposed only at the end,
        /// after the new ones have replaced them in the collection.
        /// </summary>
        private void CreateSetupsInRepository()
        {
            using (new OverrideCursor(Cursors.Wait))
            {
                // The selection to restore is the union of the current selected paths and those
                // saved by Dispose: selected {A} and saved {A, B} give {A, B}, Distinct dropping
                // the repeat. List.Contains then matches paths by exact, case-sensitive
                // comparison.
                List<string> lastSelected = SelectedSetups.Select(setup => setup.FilePath).Concat(
                                                 Settings.Default.LastSelectedSetups != null
                                                     ? Settings.Default.LastSelectedSetups.Cast<String>()
                                                     : Enumerable.Empty<string>()).Distinct().ToList();

                var oldSetups = SetupsInRepository.ToList();

                // Only the top directory is read, matching the watcher's scope.
                var filePaths = Directory.GetFiles(
                    SetupSectionViewModel.SetupsDirectory, "*" + MetadataPackage.FileExtensionWithPeriod, SearchOption.TopDirectoryOnly);

                SetupsInRepository.Clear();

                foreach (var filePath in filePaths)
                {
                    var setup = new SetupInRepositoryViewModel(
                        this, filePath, false, m_deviceNameCache, m_metadataCache, m_dismissedUpdates, m_favoriteSetups,
                        m_changelogDialogDisplayer, m_tagColorCache);
                    SetupsInRepository.Add(setup);

                    if (lastSelected.Contains(setup.FilePath))
                    {
                        SelectedSetups.Add(setup);
                    }
                }

                // Archived entries are built after the current ones because they are looked up by
                // the current entries' names.
                CreateArchivedSetupsInRepository();
                // The saved selection is used once; later reloads keep only the live selection.
                Settings.Default.LastSelectedSetups = null;
                RefreshWhichSetupsAreOpen();
                CheckForSetupUpdates();
                UpdateCanExecuteSetupCommands();
                PopulateTags();

                foreach (var setup in oldSetups)
                    setup.Dispose();
            }
        }
#endregion

        #region Setup Filtering

        /// <summary>
        /// Filter predicate for the view; every item in SetupsInRepository is a setup entry, so the
        /// cast holds.
        /// </summary>
        private bool DoesSetupPassFilter(object obj)
        {
            return DoesSetupPassFilter((ISetupInRepositoryViewModel)obj);
        }

        private bool DoesSetupPassFilter(ISetupInRepositoryViewModel setup)
        {
            return Filter.IsMatch(setup);
        }

        /// <summary>
        /// The update is queued at Background priority, so it runs after higher-priority dispatcher
        /// work such as input and rendering, and several quick filter changes each get their own
        /// pass.
        /// </summary>
        private void Filter_FilterChanged(object sender, EventArgs eventArgs)
        {
            m_dispatcher.BeginInvoke((Action)OnFilterChanged, DispatcherPriority.Background);
        }

        /// <summary>
        /// Drops selected setups that the new filter hides, refreshes the view while restoring the
        /// surviving selection, and if nothing remains selected picks the first visible item, so a
        /// visible item is selected whenever the view has any.
        /// </summary>
        private void OnFilterChanged()
        {
            // ToList copies the selection because items are removed from it inside the loop.
            foreach (var selectedSetup in SelectedSetups.ToList())
            {
                if (!DoesSetupPassFilter(selectedSetup))
                    SelectedSetups.Remove(selectedSetup);
            }

            using (new RefreshSelectedItems(this))
            {
                m_setupsInRepositoryView.Refresh();
            }

            if (!SelectedSetups.Any() && m_setupsInRepositoryView.Cast<object>().Any())
            {
                // Select first item
                var firstSetupInView = m_setupsInRepositoryView.GetItemAt(0) as SetupInRepositoryViewModel;
                // GetItemAt(0) is the first item in view order after sorting and grouping; the
                // as-cast gives null for anything that is not an entry.
                if (firstSetupInView != null)
                    SelectedSetups.Add(firstSetupInView);
            }
        }

        #endregion

        #region Event Handling

        void m_metadataCache_MetadataOptions_AutomaticallyUpdateMetadataChanged(object sender, bool e)
        {
            AutomaticallyUpdateMetadataChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only Add and Remove are tracked incrementally, matched by file path; Replace, Move and
        /// Reset are ignored here, and RefreshWhichSetupsAreOpen recomputes all marks after
        /// reloads. Any other action value throws.
        /// </summary>
        private void m_parent_OpenSetups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var openSetup in e.NewItems.Cast<OuterSetupViewModel>())
                    {
                        // String == is case-sensitive, so an open setup whose path differs only in
                        // case leaves the entry unmarked.
                        var setup = SetupsInRepository.FirstOrDefault(s => s.FilePath == openSetup.FilePath);
                        if (setup != null)
                        {
                            setup.MarkAsOpen();
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var closedSetup in e.OldItems.Cast<OuterSetupViewModel>())
                    {
                        var setup = SetupsInRepository.FirstOrDefault(s => s.FilePath == closedSetup.FilePath);
                        if (setup != null)
                        {
                            setup.MarkAsClosed();
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                case NotifyCollectionChangedAction.Reset:
                    // Do nothing
                    break;

                default:
                    throw new UnexpectedEnumValueException(nameof(e.Action), (int)e.Action, typeof(NotifyCollectionChangedAction));
            }
        }

        /// <summary>
        /// Opening or closing a comparison changes whether the first selected setup is in use by
        /// one, which several commands check.
        /// </summary>
        private void m_parent_OpenSetupComparisons_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCanExecuteSetupCommands();
        }

        private void m_commsManager_ActiveDeviceChanging(object sender, EventArgs e)
        {
            UnhookFromDevice();
        }

        private void m_commsManager_ActiveDeviceChanged(object sender, EventArgs e)
        {
            HookUpToDevice();
        }

        /// <summary>
        /// Reads ActiveDevice at call time, so it has to run while the old device is still active,
        /// which is why it is wired to ActiveDeviceChanging and to Dispose.
        /// </summary>
        private void UnhookFromDevice()
        {
            IDevice device = m_commsManager.ActiveDevice;
            if (device != null)
                device.CanReadChanged -= device_CanReadChanged;
        }

        /// <summary>
        /// Attaches to the new device, if any, and updates ReadSetupCommand at once, so the command
        /// is disabled while no device is active.
        /// </summary>
        private void HookUpToDevice()
        {
            IDevice device = m_commsManager.ActiveDevice;
            if (device != null)
                device.CanReadChanged += device_CanReadChanged;

            UpdateCanReadSetup();
        }

        private void device_CanReadChanged(object sender, EventArgs e)
        {
            UpdateCanReadSetup();
        }

        /// <summary>
        /// Finds the first entry whose name equals the given one ignoring case, then tells whether
        /// the two differ only in case. With an existing "Pump": "pump" gives InUseDifferentCase,
        /// "Pump" gives InUse, "Valve" gives NotInUse. Archived entries are searched too, so their
        /// names count as used.
        /// </summary>
        private FileNameUsage IsNameInUse(string name)
        {
            var usage = FileNameUsage.NotInUse;

            var foundName = SetupsInRepository.FirstOrDefault(s => string.Compare(name, s.Name, StringComparison.OrdinalIgnoreCase) == 0)?.Name;

            if (!string.IsNullOrWhiteSpace(foundName))
            {
                usage = !string.Equals(name, foundName, StringComparison.Ordinal)
                        && string.Equals(name, foundName, StringComparison.OrdinalIgnoreCase)
                            ? FileNameUsage.InUseDifferentCase
                            : FileNameUsage.InUse;
            }
            return usage;
        }

        #endregion

        /// <summary>
        /// Recomputes every entry's open mark from the parent's open setups; called after entries
        /// are rebuilt, because fresh view models get no MarkAsOpen call of their own.
        /// </summary>
        internal void RefreshWhichSetupsAreOpen()
        {
            // List.Contains compares paths case-sensitively, so only exact paths count as open.
            var openSetupFilePaths = m_parent.OpenSetups.Select(s => s.FilePath).ToList();
            foreach (var setup in SetupsInRepository)
            {
                if (openSetupFilePaths.Contains(setup.FilePath))
                {
                    setup.MarkAsOpen();
                }
                else
                {
                    setup.MarkAsClosed();
                }
            }
        }

        /// <summary>
        /// An unknown path is ignored; the lookup is exact and case-sensitive.
        /// </summary>
        public void MarkSetupAsCorrupt(string filePath)
        {
            var corruptSetup = SetupsInRepository.FirstOrDefault(s => string.Equals(s.FilePath, filePath, StringComparison.Ordinal));
            if (corruptSetup != null)
            {
                corruptSetup.MarkAsCorrupt();
            }
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes the new setup window to be displayed.
        /// </summary>
        public ParameterlessCommand ShowCreateSetupWindowCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Causes the new setup window to be displayed.
        /// </summary>
        private void ShowCreateSetupWindow()
        {
            // The create dialog receives this instance, so it can call back into the repository;
            // ShowDialog blocks until the window closes.
            var createSetupWindow = new CreateSetupWindow(new CreateSetupViewModel(m_metadataCache, m_dismissedUpdates, m_deviceNameCache, this));
            createSetupWindow.Owner = Application.Current.MainWindow;
            createSetupWindow.ShowDialog();
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that dismisses the warning about there being updates available.
        /// </summary>
        public ParameterlessCommand DismissNotificationCommand
        {
            get;
            private set;
        }
        /// <summary>
        /// Dismisses the warning about there being updates available.
        /// </summary>
        private void DismissNotification()
        {
            // Only acts while the banner is shown. Setting the time to now saves it and reruns
            // CheckForSetupUpdates; since LastImportTime is not later than now, the banner clears
            // until metadata is imported after this moment.
            if (AreSetupUpdatesAvailable)
                SetupUpdatePromptDismissalTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that stops the current metadata updates from appearing.
        /// </summary>
        public ParameterlessCommand IgnoreCurrentMetadataUpdatesCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Stops the current metadata updates from appearing.
        /// </summary>
        private void IgnoreCurrentMetadataUpdates()
        {
            // Only selected setups that have a metadata update are told to ignore it; the banner
            // and command states are then recomputed, since both derive from the per-setup update
            // flags.
            foreach (SetupInRepositoryViewModel selectedSetup in SelectedSetups.Where(s => s.IsMetadataUpdateAvailable))
                selectedSetup.IgnoreCurrentMetadataUpdates();

            CheckForSetupUpdates();
            UpdateCanExecuteSetupCommands();
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that stops any metadata updates from appearing.
        /// </summary>
        public ParameterlessCommand IgnoreAllMetadataUpdatesCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Stops any metadata updates from appearing.
        /// </summary>
        private void IgnoreAllMetadataUpdates()
        {
            // Same flow as ignoring the current updates, but each setup is told to ignore all
            // metadata updates.
            foreach (SetupInRepositoryViewModel selectedSetup in SelectedSetups.Where(s => s.IsMetadataUpdateAvailable))
                selectedSetup.IgnoreAllMetadataUpdates();

            CheckForSetupUpdates();
            UpdateCanExecuteSetupCommands();
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that stops the current model updates from appearing.
        /// </summary>
        public ParameterlessCommand IgnoreCurrentModelUpdatesCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Stops the current model updates from appearing.
        /// </summary>
        private void IgnoreCurrentModelUpdates()
        {
            // Acts only on selected setups with a model update, then recomputes the banner and the
            // command states.
            foreach (SetupInRepositoryViewModel selectedSetup in SelectedSetups.Where(s => s.IsModelUpdateAvailable))
                selectedSetup.IgnoreCurrentModelUpdates();

            CheckForSetupUpdates();
            UpdateCanExecuteSetupCommands();
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that stops any model updates from appearing.
        /// </summary>
        public ParameterlessCommand IgnoreAllModelUpdatesCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Stops any model updates from appearing.
        /// </summary>
        private void IgnoreAllModelUpdates()
        {
            // Acts only on selected setups with a model update, asking each to ignore all of them,
            // then recomputes the banner and the command states.
            foreach (SetupInRepositoryViewModel selectedSetup in SelectedSetups.Where(s => s.IsModelUpdateAvailable))
                selectedSetup.IgnoreAllModelUpdates();

            CheckForSetupUpdates();
            UpdateCanExecuteSetupCommands();
        }

        /// <summary>
        /// New metadata can make updates available for any entry, so each entry recomputes both
        /// update flags before the repository-wide check. The create command is enabled now that
        /// the cache holds something.
        /// </summary>
        private void m_metadataCache_MetadataAdded(object sender, EventArgs e)
        {
            if (ShowCreateSetupWindowCommand.IsExecuteDisabled)
                ShowCreateSetupWindowCommand.IsExecuteDisabled = false;

            foreach (SetupInRepositoryViewModel setup in SetupsInRepository)
            {
                setup.UpdateIsMetadataUpdateAvailable();
                setup.UpdateIsModelUpdateAvailable();
            }

            CheckForSetupUpdates();
            UpdateCanExecuteSetupCommands();
        }

        /// <summary>
        /// Routes by extension, ignoring case: "x.PDS" goes to ImportFromPDSFile, and any other
        /// file is copied in as a package under the given name without being opened.
        /// </summary>
        private void ImportFile(string sourceFilePath, string sourceSetupName)
        {
            if(Path.GetExtension(sourceFilePath)!.Equals(".pds", StringComparison.OrdinalIgnoreCase))
            {
                ImportFromPDSFile(sourceFilePath);
            }
            else
                AddSetup(sourceFilePath, sourceSetupName, false, true);
        }

        /// <summary>
        /// The setup name comes from the file name. Returns the destination path chosen by
        /// AddSetup, or null when the user stops the import or the same setup is already present.
        /// </summary>
        public string ImportSetup(string sourceFilePath, bool openSetup)
        {
            return AddSetup(sourceFilePath, Path.GetFileNameWithoutExtension(sourceFilePath), openSetup, true);
        }

        /// <summary>
        /// Same as ImportSetup except that the dialogs use the add-new caption instead of the
        /// import caption.
        /// </summary>
        internal string AddNewSetup(string sourceFilePath, bool openSetup)
        {
            return AddSetup(sourceFilePath, Path.GetFileNameWithoutExtension(sourceFilePath), openSetup, false);
        }

        /// <summary>
        /// Loops until a name is settled. Each pass builds the target path from sourceSetupName and
        /// looks for an entry there: the same non-empty identifier with the same metadata is
        /// AlreadyExists, the same identifier with other metadata is overwritten silently, and a
        /// different setup makes the user choose. Choosing another name sets sourceSetupName and
        /// runs the loop again; cancelling that rename returns null.
        /// </summary>
        private string AddSetup(string sourceFilePath, string sourceSetupName, bool openSetup, bool isImport)
        {
            var originalSetupName = sourceSetupName;
            string destinationFilePath = null;

#pragma warning disable S3776
            // Decided once per pass and read by the switch below and by the loop condition.
            ImportFileAlgorithmAction action;
            do
            {
                // Matching ignores case, so importing "pump" finds an existing "Pump" entry and is
                // treated as a name clash.
                var candidateDestinationPackagePath = GetFullPathFromSetupName(sourceSetupName);
                var existing = SetupsInRepository.FirstOrDefault(
                    x => x.FilePath.Equals(candidateDestinationPackagePath, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    var isSourceSameSetup = false;
                    var hasSameMetadata = false;
                    // Both packages are opened only to read identity and metadata key; the using
                    // blocks close them before any copy, so the destination is not held open when
                    // it is overwritten.
                    using (var sourcePackage = MetadataPackage.OpenRead(sourceFilePath))
                    using (var candidateDestinationPackage = MetadataPackage.OpenRead(candidateDestinationPackagePath))
                    {
                        // An empty GUID never counts as the same setup, so two packages without
                        // identifiers take the overwrite-confirmation path.
                        if (sourcePackage.UniqueIdentifier == candidateDestinationPackage.UniqueIdentifier
                            && sourcePackage.UniqueIdentifier != Guid.Empty)
                        {
                            isSourceSameSetup = true;
                        }

                        hasSameMetadata =
                            MetadataKeyEqualityComparer.Instance.Equals(
                                sourcePackage.MetadataKey, candidateDestinationPackage.MetadataKey);
                    }

                    // Outcomes: same setup and same metadata gives AlreadyExists; a different
                    // setup asks the user; same setup with other metadata falls to the last branch
                    // and overwrites.
                    if (isSourceSameSetup && hasSameMetadata)
                    {
                        action = ImportFileAlgorithmAction.AlreadyExists;
                    }
                    else if (!isSourceSameSetup)
                    {
                        // An attempt has been made to overwrite an existing setup with a new setup

                        // Check if the setup is already open
                        if (m_parent.OpenSetups.Any(os => os.FilePath == candidateDestinationPackagePath))
                        {
                            // The target is open in a tab, so it is not overwritten: OK asks for
                            // another name, while Cancel ends the loop and, when opening was
                            // requested, switches to the open tab.
                            if (MessageBox.Show(m_ownerWindow, SetupResources.SetupRepositoryViewModel_AddSetupOpenChooseAnotherNameMessage, isImport ? SetupResources.SetupRepositoryViewModel_ImportMessageCaption : SetupResources.SetupRepositoryViewModel_AddNewMessageCaption,
                                                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                            {
                                action = ImportFileAlgorithmAction.ChooseAnotherNameAndRepeat;
                            }
                            else
                            {
                                if (openSetup)
                                    m_parent.NavigateTo(candidateDestinationPackagePath);

                                action = ImportFileAlgorithmAction.Finished;
                            }
                        }
                        else
                        {
                            // Confirm overwrite of existing setup
                            var result = MessageBox.Show(
                                m_ownerWindow,
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    SetupResources.SetupRepositoryViewModel_AddSetupConfirmOverwrite,
                                    sourceSetupName),
                                isImport ? SetupResources.SetupRepositoryViewModel_ImportMessageCaption : SetupResources.SetupRepositoryViewModel_AddNewMessageCaption,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question);
                            // Yes overwrites and No asks for another name; any other result
                            // throws.
                            switch (result)
                            {
                                case MessageBoxResult.Yes:
                                    action = ImportFileAlgorithmAction.ImportThenFinish;
                                    break;
                                case MessageBoxResult.No:
                                    action = ImportFileAlgorithmAction.ChooseAnotherNameAndRepeat;
                                    break;
                                default:
                                    throw new UnexpectedEnumValueException(nameof(result), (int)result, typeof(MessageBoxResult));
                            }
                        }
                    }
                    else
                    {
                        // Same identifier, different metadata: the incoming file replaces the
                        // existing one without asking.
                        action = ImportFileAlgorithmAction.ImportThenFinish;
                    }
                }
                else
                {
                    action = ImportFileAlgorithmAction.ImportThenFinish;
                }

                switch (action)
                {
                    case ImportFileAlgorithmAction.ImportThenFinish:
                        // Recomputed from sourceSetupName, which may have been renamed in an
                        // earlier pass; this is also the value the method returns, set before the
                        // copy is tried.
                        destinationFilePath = GetFullPathFromSetupName(sourceSetupName);

                        var fileCopyResult = false;
                        try
                        {
                            // Overwrite is allowed because any existing target was either
                            // confirmed by the user or is the same setup.
                            File.Copy(sourceFilePath, destinationFilePath, true);
                            fileCopyResult = true;
                        }
                        catch (IOException ex)
                        {
                            FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_ImportingASetup);
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_ImportingASetup);
                        }

                        if (fileCopyResult)
                        {
                            var fileMetadataCacheResult = true;
                            Exception lastException;
                            // A copied package is kept only if it can be read into the metadata
                            // cache; TryUpdateMetadataCache retries transient read errors before
                            // giving up.
                            if (!TryUpdateMetadataCache(destinationFilePath, out lastException))
                            {
                                // Delete file if we couldn't update the metadata cache, because without this the user has
                                // to delete the setup manually before they can try again, which is awkward.
                                IOOperation.PerformWithRetries(() => { File.Delete(destinationFilePath); return true; });
                                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, lastException, SetupResources.ErrorWhen_ImportingASetup);
                                fileMetadataCacheResult = false;
                            }

                            if (fileMetadataCacheResult)
                            {
                                // Attribute and version-history failures are reported but do not
                                // undo the import; the entry is added and selected between the two
                                // steps.
                                if (!TryClearReadOnlyOrHiddenAttributes(destinationFilePath, out lastException))
                                    FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, lastException, SetupResources.ErrorWhen_ImportingASetup);

                                // Adds or refreshes the entry and makes it the only selection; the
                                // watcher's Created or Changed event for the same path later
                                // rebuilds the entry again through AddOrReplaceViewModels.
                                var setup = AddOrSelectViewModelAsNecessary(destinationFilePath, true);

                                if (!TryUpdateSetupVersionHistory(setup, out lastException))
                                    FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, lastException, SetupResources.ErrorWhen_ImportingASetup);
                            }
                        }
                        break;
                    case ImportFileAlgorithmAction.ChooseAnotherNameAndRepeat:
                        // The validator rejects any name in use, even one differing only in case,
                        // and the dialog starts from the original name on every pass rather than
                        // the last one typed. Cancelling ends the loop and returns null.
                        if (!m_fileDialogDisplayer.Rename(DordaVio.Toolset.Properties.Resources.RenameSetupWindow_Title, originalSetupName, out sourceSetupName,
                                                          m_ownerWindow, name => IsNameInUse(name) != FileNameUsage.NotInUse,
                                                          MetadataPackage.MaxSetupFilePathLength))
                        {
                            action = ImportFileAlgorithmAction.Finished;
                            destinationFilePath = null;
                        }
                        break;
                    case ImportFileAlgorithmAction.AlreadyExists:
                        // Re-selects the existing entry; only when opening was requested does it
                        // then navigate to the setup if it is already open, or open it keeping its
                        // read-only state.
                        AddOrSelectViewModelAsNecessary(existing.FilePath, true);

                        if (!openSetup)
                            break;

                        if (m_parent.OpenSetups.Any(os => os.FilePath == candidateDestinationPackagePath))
                        {
                            m_parent.NavigateTo(candidateDestinationPackagePath);
                            break;
                        }

                        m_parent.OpenSetup(candidateDestinationPackagePath, existing.IsReadOnly);
                        break;
                    case ImportFileAlgorithmAction.Finished:
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(action), (int)action, typeof(ImportFileAlgorithmAction));
                }
            }
            while (action == ImportFileAlgorithmAction.ChooseAnotherNameAndRepeat);
#pragma warning restore S3776

            // Null when the loop ended through Finished or AlreadyExists without an import.
            return destinationFilePath;
        }

        /// <summary>
        /// Returns the entry for the path, creating it if absent, while an existing entry re-reads
        /// its state instead of being replaced. With select, the selection is cleared first, the
        /// view is refreshed and the entry becomes the only selected item.
        /// </summary>
        internal SetupInRepositoryViewModel AddOrSelectViewModelAsNecessary(string destinationFilePath, bool select)
        {
            if (select)
                SelectedSetups.Clear();

            var setup = SetupsInRepository.FirstOrDefault(s => s.FilePath == destinationFilePath);
            if (setup == null)
            {
                setup = new SetupInRepositoryViewModel(
                    this, destinationFilePath, false, m_deviceNameCache, m_metadataCache, m_dismissedUpdates, m_favoriteSetups,
                    m_changelogDialogDisplayer, m_tagColorCache);
                SetupsInRepository.Add(setup);

                // Only a newly added entry can change the update banner and command states, so the
                // checks run on that branch alone.
                CheckForSetupUpdates();
                UpdateCanExecuteSetupCommands();
            }
            else
            {
                setup.RefreshState();
            }

            if (select)
            {
                // Refreshing before selecting makes the view apply filter, grouping and sorting to
                // the new entry first.
                m_setupsInRepositoryView.Refresh();
                SelectedSetups.Add(setup);
            }

            return setup;
        }

        /// <summary>
        /// Extracts one setup from a PDS file: opens it, decodes the setup blob and its name,
        /// writes the blob to a temporary file named after the decoded name, imports that file
        /// through AddSetup and deletes the temporary file whether or not the import succeeds. When
        /// decoding fails or yields no blob, the error is logged and shown instead.
        /// </summary>
        private void ImportFromPDSFile(string pdsFilePath)
        {
            // The file reader is disposed when the method ends, after the reader obtained from it
            // has been used.
            using var file = new PdsFileReader();
            var reader = GetPdsReader(pdsFilePath, file);
            if (reader != null)
            {
                // errorMessage stays null when decoding returns no blob without throwing; the
                // message then falls back to the generic invalid-file text.
                string? errorMessage = null;
                string? setupName = null;
                Blob? blob = null;
                try
                {
                    blob = PdsFileDecoder.GetSetupBlob(reader, out setupName);
                }
                catch(DataAccessException ex)
                {
                    errorMessage = ex.Message;
                }
                if(blob is not null)
                {
                    // Path.GetFileName keeps only the last segment of the decoded name, so the
                    // temporary file always lands directly in the temp directory. CreateNew throws
                    // IOException if that file exists already; the exception leaves this method
                    // and ImportSetup's handler reports it.
                    var temporaryFilepath = Path.Combine(Path.GetTempPath(), Path.GetFileName(setupName!));
                    try
                    {
                        using (var fs = new FileStream(temporaryFilepath, FileMode.CreateNew, FileAccess.Write))
                        {
                            fs.Write(blob.Data, 0, blob.Data.Length);
                        }
                        // The setup name is the temporary file's name without its extension; the
                        // import is never opened.
                        AddSetup(temporaryFilepath, Path.GetFileNameWithoutExtension(temporaryFilepath), false, true);
                    }
                    finally
                    {
                        temporaryFilepath.TryDelete();
                    }
                }
                else
                {
                    var message = string.Format(CultureInfo.InvariantCulture, SetupResources.Error_FailedToImportSetupFromXY, Path.GetFileName(pdsFilePath), string.IsNullOrEmpty(errorMessage) ? SetupResources.Error_TheFileDoesNotContainAValidToolsetSetup : errorMessage);
                    DordaVio.Diagnostics.Log.Add(Severity.Error, s_logSource, message);

                    // The arrow cursor overrides the wait cursor set by ImportSetup while the
                    // error box is up.
                    using (new OverrideCursor(Cursors.Arrow))
                    {
                        m_styledMessageBoxHelper.Show(m_ownerWindow, message, ApplicationDetails.FullApplicationTitle,
                                                      MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null after logging and showing the error when the file cannot be opened; the
        /// caller then stops without further messages.
        /// </summary>
        private IPdsReader? GetPdsReader(string pdsFilePath, PdsFileReader fileReader)
        {
            IPdsReader? reader = null;

            try
            {
                fileReader.Open(pdsFilePath);
                reader = fileReader.Reader;
            }
            catch (DataAccessException ex)
            {
                DordaVio.Diagnostics.Log.Add(s_logSource, ex);
                using (new OverrideCursor(Cursors.Arrow))
                {
                    m_styledMessageBoxHelper.Show(m_ownerWindow, ex.Message, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return reader;
        }

        private static string GetFullPathFromSetupName(string setupName)
        {
            // The extension is appended after combining, so nothing in the name is replaced: "Pump
            // v1.2" becomes the setups directory joined with "Pump v1.2" plus the package
            // extension.
            return Path.Combine(SetupSectionViewModel.SetupsDirectory, setupName) + MetadataPackage.FileExtensionWithPeriod;
        }

        /// <summary>
        /// Counts entries with a metadata or model update, but only when metadata was imported
        /// after the dismissal cut-off; otherwise the count is zero. Zero empties the text, one
        /// names that setup, and more uses the plural text.
        /// </summary>
        private void CheckForSetupUpdates()
        {
            // The conditional operator binds more loosely than &&, so the time test and the null
            // check together choose between the query and an empty sequence.
            var setupsWithUpdatesAvailable = SetupUpdatePromptDismissalTime < m_metadataCache.LastImportTime &&
                                             SetupsInRepository != null
                                                 ? SetupsInRepository.Where(
                                                     s => s.IsMetadataUpdateAvailable || s.IsModelUpdateAvailable)
                                                 : Enumerable.Empty<SetupInRepositoryViewModel>();

            var numberOfSetupsWithUpdates = setupsWithUpdatesAvailable.Count();
            AreSetupUpdatesAvailable = numberOfSetupsWithUpdates > 0;

            string setupUpdateText = string.Empty;
            if (numberOfSetupsWithUpdates > 1)
            {
                setupUpdateText = Resources.Setups_MultipleSetupsHaveUpdates;
            }
            else if (numberOfSetupsWithUpdates == 1)
            {
                // With exactly one match, Single runs the query again to fetch its name.
                // DefaultThreadCurrentUICulture can be null, in which case string.Format uses the
                // current culture.
                setupUpdateText = string.Format(CultureInfo.DefaultThreadCurrentUICulture, Resources.Setup_SingleSetupHasUpdates,
                                                setupsWithUpdatesAvailable.Single().Name);
            }

            SetupUpdateText = setupUpdateText;
        }

        #region FileSystemWatcher

        /// <summary>
        /// Runs on a watcher thread. The path is recorded once under the lock, then the one-shot
        /// timer is pushed back to 500 ms from now, so a burst of events is handled in one pass
        /// after it stops: events at 0, 100 and 200 ms lead to one pass at about 700 ms.
        /// </summary>
        private void m_fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (m_modifiedFilesLock)
            {
                if (!m_modifiedFiles.Contains(e.FullPath))
                    m_modifiedFiles.Add(e.FullPath);
            }
            m_fileChangedTimer!.Change(s_fileChangedIdleTimeoutMs, Timeout.Infinite);
        }

        /// <summary>
        /// Same debounce as Changed, so a new file that is still being written is read only after
        /// its events stop for 500 ms.
        /// </summary>
        private void m_fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            lock (m_modifiedFilesLock)
            {
                if (!m_modifiedFiles.Contains(e.FullPath))
                    m_modifiedFiles.Add(e.FullPath);
            }
            m_fileChangedTimer!.Change(s_fileChangedIdleTimeoutMs, Timeout.Infinite);
        }

        /// <summary>
        /// Takes the path off the pending list so the timer pass does not try to read a missing
        /// file, then handles the deletion on the dispatcher straight away rather than after the
        /// quiet period.
        /// </summary>
        private void m_fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            lock (m_modifiedFilesLock)
            {
                m_modifiedFiles.Remove(e.FullPath);
            }

            m_dispatcher.BeginInvoke(
                new Action(() =>
                {
                    // A delete arriving after teardown is dropped here.
                    if (IsDisposed)
                        return;

                    using (new OverrideCursor(Cursors.Wait))
                    {
                        // Drops the dismissed-update records for the deleted path, so a later file
                        // at the same path starts without them.
                        m_dismissedUpdates.RemoveCachedSetup(e.FullPath);

                        var setup = SetupsInRepository.FirstOrDefault(s => s.FilePath == e.FullPath);
                        if (setup != null)
                        {
                            SetupsInRepository.Remove(setup);
                            setup.Dispose();
                        }

                        // Archived entries are rebuilt because their set depends on which current
                        // setups still exist.
                        RefreshArchivedVersionsIfRequired();
                        CheckForSetupUpdates();
                        UpdateCanExecuteSetupCommands();
                        PopulateTags();
                    }
                }));
        }

        /// <summary>
        /// Takes the old path off the pending list and, on the dispatcher, points the existing
        /// entry at the new path instead of rebuilding it. If no entry has the old path, as after a
        /// case-only rename in RenameSetup already updated it, nothing happens.
        /// </summary>
        private void m_fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            lock (m_modifiedFilesLock)
            {
                m_modifiedFiles.Remove(e.OldFullPath);
            }

            m_dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (IsDisposed)
                        return;

                    using (new OverrideCursor(Cursors.Wait))
                    {
                        var setup = SetupsInRepository.FirstOrDefault(s => s.FilePath == e.OldFullPath);
                        if (setup != null)
                        {
                            // Changing FilePath on the entry lets live shaping resort it if its
                            // name changes with the path.
                            setup.FilePath = e.FullPath;
                            RefreshArchivedVersionsIfRequired();
                        }
                    }
                }));
        }

        /// <summary>
        /// The timer callback is static and gets the instance through its state argument; it runs
        /// on a thread-pool thread and only hands work to the dispatcher.
        /// </summary>
        private static void OnFileChangedTimer(object state)
        {
            ((SetupRepositoryViewModel)state).OnFileChangedTimer();
        }

        /// <summary>
        /// Processes every pending path in one dispatcher pass.
        /// </summary>
        private void OnFileChangedTimer()
        {
            m_dispatcher.BeginInvoke(
                new Action(() =>
                {
                    // The view model can still be on the queue when its disposed, so we need to check this
                    if (IsDisposed)
                        return;

                    using (new OverrideCursor(Cursors.Wait))
                    {
                        // The lock is held while entries are rebuilt, so watcher threads adding
                        // paths wait until the list is cleared; paths arriving meanwhile are added
                        // afterwards and restart the timer, so none are lost.
                        lock (m_modifiedFilesLock)
                        {
                            AddOrReplaceViewModels(m_modifiedFiles);
                            m_modifiedFiles.Clear();
                            RefreshArchivedVersionsIfRequired();
                        }
                    }
                }));
        }

        /// <summary>
        /// For each path, an existing entry is replaced by a fresh one read from the file, keeping
        /// its archived flag, selection and open mark; a path with no entry is a new file, which is
        /// loaded into the metadata cache, has read-only and hidden cleared, and gets an entry.
        /// Replaced entries are removed only at the end, inside RefreshSelectedItems, which
        /// restores any selection still valid.
        /// </summary>
        private void AddOrReplaceViewModels(IEnumerable<string> filePaths)
        {
            var removeSetups = new List<SetupInRepositoryViewModel>();

            foreach (var filePath in filePaths)
            {
                var oldViewModel = SetupsInRepository.FirstOrDefault(s => s.FilePath == filePath);
                if (oldViewModel != null)
                {
                    var newViewModel = new SetupInRepositoryViewModel(
                        this, oldViewModel.FilePath, oldViewModel.IsArchivedVersion, m_deviceNameCache, m_metadataCache, m_dismissedUpdates,
                        m_favoriteSetups, m_changelogDialogDisplayer, m_tagColorCache);
                    SetupsInRepository.Add(newViewModel);

                    // The new entry joins the selection alongside the old one before the old one
                    // is removed below.
                    if (SelectedSetups.Contains(oldViewModel))
                        SelectedSetups.Add(newViewModel);
                    if (oldViewModel.IsOpen)
                        newViewModel.MarkAsOpen();

                    removeSetups.Add(oldViewModel);
                }
                else
                {
                    Exception lastException;
                    // Failures here are only logged by the helpers; the entry is created either
                    // way.
                    TryUpdateMetadataCache(filePath, out lastException);
                    TryClearReadOnlyOrHiddenAttributes(filePath, out lastException);

                    var start = new SetupInRepositoryViewModel(
                        this, filePath, false, m_deviceNameCache, m_metadataCache, m_dismissedUpdates, m_favoriteSetups,
                        m_changelogDialogDisplayer, m_tagColorCache);
                    SetupsInRepository.Add(start);
                }
            }

            // The selection snapshot taken here includes the new entries, so they are reselected
            // if removing the old ones disturbs the selection.
            using (new RefreshSelectedItems(this))
            {
                foreach (var setup in removeSetups)
                {
                    SetupsInRepository.Remove(setup);
                    setup.Dispose();
                }
            }

            CheckForSetupUpdates();
            UpdateCanExecuteSetupCommands();
            PopulateTags();
        }

        /// <summary>
        /// Opens the package and feeds it to the metadata cache, trying up to 6 times. IO and
        /// format errors wait 250 ms and retry, giving a locked or half-written file another
        /// chance, while an access error stops at once. The worst case is 6 tries and about 1.5 s
        /// of sleeping on the calling thread, which for both callers is the dispatcher thread.
        /// </summary>
        private bool TryUpdateMetadataCache(string filePath, out Exception lastException)
        {
            var isSuccess = false;
            lastException = null;

            for (int i = 0; i < 6 && !isSuccess; i++)
            {
                try
                {
                    using (var package = MetadataPackage.OpenRead(filePath))
                    {
                        m_metadataCache.Update(package);
                    }
                    isSuccess = true;
                }
                catch (IOException ex)
                {
                    // The wait happens even after the sixth failure, just before the loop ends.
                    Thread.Sleep(250);
                    lastException = ex;
                }
                catch (FileFormatException ex)
                {
                    Thread.Sleep(250);
                    lastException = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    lastException = ex;
                    break;
                }
            }

            // Only the last exception is logged and handed back; earlier ones are overwritten.
            if (!isSuccess)
                DordaVio.Diagnostics.Log.Add(Severity.Warning, s_logSource, "Failed to update metadata cache for {0} ({1})", filePath, lastException);

            return isSuccess;
        }

        /// <summary>
        /// Clears ReadOnly and Hidden while keeping every other bit, so ReadOnly|Hidden|Archive
        /// becomes Archive; attributes are written only when one of the two is set. IO and access
        /// errors are logged and returned, while other exception types propagate.
        /// </summary>
        private static bool TryClearReadOnlyOrHiddenAttributes(string filePath, out Exception lastException)
        {
            var isSuccess = false;
            lastException = null;

            try
            {
                var oldAttributes = File.GetAttributes(filePath);
                if ((oldAttributes & (FileAttributes.ReadOnly | FileAttributes.Hidden)) != 0)
                {
                    var newAttributes = oldAttributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden);
                    File.SetAttributes(filePath, newAttributes);
                }
                isSuccess = true;
            }
            catch (IOException ex)
            {
                DordaVio.Diagnostics.Log.Add(Severity.Warning, s_logSource, "Failed to clear readonly/hidden attributes for {0} ({1})", filePath, ex.Message);
                lastException = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                DordaVio.Diagnostics.Log.Add(Severity.Warning, s_logSource, "Failed to update readonly/hidden attributes for {0} ({1})", filePath, ex.Message);
                lastException = ex;
            }
            return isSuccess;
        }

        /// <summary>
        /// Records the imported file in version history only when it carries a manufacturer or user
        /// version above zero; a setup at 0 and 0 counts as success without saving.
        /// </summary>
        private bool TryUpdateSetupVersionHistory(SetupInRepositoryViewModel setup, out Exception lastException)
        {
            var isSuccess = false;
            lastException = null;

            try
            {
                if (setup.ManufacturerVersion > 0 || setup.Version > 0)
                    m_setupVersionControl.SaveVersion(setup.FilePath, setup.ManufacturerVersion, setup.Version);

                isSuccess = true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                DordaVio.Diagnostics.Log.Add(Severity.Warning, s_logSource, "Failed to add setup: {0} to version history.",
                                                setup.Name);
                lastException = ex;
            }

            return isSuccess;
        }

        #endregion

        #region ISetupRepositoryViewModel Members
        /// <summary>
        /// Leaves a multi-selection as it is when setup is already part of it; otherwise setup
        /// becomes the only selected item.
        /// </summary>
        internal void ReplaceSelectionIfNotSelected(SetupInRepositoryViewModel setup)
        {
            if (!SelectedSetups.Contains(setup))
            {
                SelectedSetups.Clear();
                SelectedSetups.Add(setup);
            }
        }

        /// <summary>
        /// Queued on the dispatcher so the selection has settled before it is read. The changelog
        /// is shown only for a single selection and cleared otherwise; the null check covers a call
        /// that runs after Dispose released the item.
        /// </summary>
        internal void SelectedItemsChanged()
        {
            m_dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (m_changelogHistoryItem != null)
                    {
                        var selected = SelectedSetups.Count() == 1 ? SelectedSetups.Single() : null;
                        m_changelogHistoryItem.SetChangelog(selected?.Changelog);
                    }
                }));
        }

        private void SelectedSetups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCanExecuteSetupCommands();
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes a read to happen.
        /// </summary>
        public ParameterlessCommand ReadSetupCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Causes a read to happen.
        /// </summary>
        private void ReadSetup()
        {
            // The device read yields a file path and a setup name; the file goes through the
            // import algorithm under that name and is deleted afterwards even if the import
            // throws. An empty path means nothing was read and only a warning is shown; without an
            // active device nothing happens.
            IDevice activeDevice = m_commsManager.ActiveDevice;
            if (activeDevice != null)
            {
                string filePath;
                string sourceSetupName;
                activeDevice.Read(out filePath, out sourceSetupName);

                if (!string.IsNullOrEmpty(filePath))
                {
                    try
                    {
                        AddSetup(filePath, sourceSetupName, false, true);
                    }
                    finally
                    {
                        filePath.TryDelete();
                    }
                }
                else
                {
                    MessageBox.Show(m_ownerWindow, SetupResources.SetupRepositoryViewModel_UnableToReadSetupFromDevice,
                                    SetupResources.SetupRepositoryViewModel_ReadSetupFromDeviceCaption,
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Updates the associated command.
        /// </summary>
        private void UpdateCanReadSetup()
        {
            // Disabled without an active device or when the device reports CanRead false; rerun on
            // device change and on CanReadChanged.
            IDevice activeDevice = m_commsManager.ActiveDevice;
            ReadSetupCommand.IsExecuteDisabled = activeDevice == null || !activeDevice.CanRead;
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes the currently selected setup to be renamed.
        /// </summary>
        public ParameterlessCommand RenameSetupCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Causes the currently selected setup to be renamed.
        /// </summary>
        internal void RenameSetup()
        {
            // Single() needs exactly one selection, which UpdateCanExecuteSetupCommands enforces
            // for RenameSetupCommand; as an internal method, other callers have to keep to that
            // too.
            var setup = SelectedSetups.Single();
            var sourceSetupName = setup.Name;
            string targetSetupName;
            // The validator rejects only exact matches, so a case-only change such as "pump" to
            // "Pump" passes, as does a name that equals another setup's apart from case.
            if (m_fileDialogDisplayer.Rename(DordaVio.Toolset.Properties.Resources.RenameSetupWindow_Title, sourceSetupName,
                                             out targetSetupName,
                                             m_ownerWindow, name => IsNameInUse(name) == FileNameUsage.InUse,
                                             MetadataPackage.MaxSetupFilePathLength))
            {
                var oldFilePath = setup.FilePath;
                var newFilePath = GetFullPathFromSetupName(targetSetupName);

                // Checked again after the modal dialog, since the dispatcher keeps running while
                // it is open and the repository can change; an exact match now ends in a message
                // and a full reload.
                var usageResult = IsNameInUse(targetSetupName);
                if (usageResult != FileNameUsage.InUse)
                {
                    try
                    {
                        var doMove = true;
                        // When version history already exists under the target name, Yes deletes
                        // that history before the move; No or Cancel leave everything unchanged.
                        if (m_setupVersionControl.AnyVersionHistory(targetSetupName))
                        {
                            var confirmResult =
                                m_styledMessageBoxHelper.Show(m_currentApplicationWrapper.MainWindow,
                                                              string.Format(CultureInfo.CurrentCulture,
                                                                            SetupResources.VersionControl_ConfirmOverwiteVersionHistoryMessage,
                                                                            targetSetupName),
                                                              SetupResources.VersionControl_ConfirmOverwiteVersionHistoryCaption,
                                                              MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                            if (confirmResult == MessageBoxResult.Yes)
                                m_setupVersionControl.TryDeleteVersionHistory(newFilePath);
                            else
                                doMove = false;
                        }

                        if (doMove)
                        {
                            using (new OverrideCursor(Cursors.Wait))
                            {
                                // The file moves first and the history is renamed after it, so if
                                // Move throws, neither history nor favourites change. For ordinary
                                // renames the watcher's Renamed event later points the entry at
                                // the new path.
                                File.Move(oldFilePath, newFilePath);
                                m_setupVersionControl.Rename(sourceSetupName, targetSetupName);

                                // For a case-only rename the entry is pointed at the new path here
                                // directly.
                                if (usageResult == FileNameUsage.InUseDifferentCase)
                                    setup.FilePath = newFilePath;

                                // Favourites are keyed by name, so the mark moves to the new name.
                                if(m_favoriteSetups.IsFavorite(sourceSetupName))
                                {
                                    m_favoriteSetups.Remove(sourceSetupName);
                                    m_favoriteSetups.Add(targetSetupName);
                                }
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex,
                                                                          SetupResources.ErrorWhen_RenamingASetup);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex,
                                                                          SetupResources.ErrorWhen_RenamingASetup);
                    }
                    catch (FileFormatException ex)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex,
                                                                          SetupResources.ErrorWhen_RenamingASetup);
                    }
                }
                else
                {
                    MessageBox.Show(m_ownerWindow, DordaVio.Toolset.Properties.Resources.FileAlreadyExists);
                    // A full reload brings the list back in line with the files on disk after the
                    // clash.
                    CreateSetupsInRepository();
                }

                UpdateCanExecuteSetupCommands();
            }
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes the currently selected setups to be duplicated.
        /// </summary>
        public ParameterlessCommand DuplicateSetupsCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Causes the currently selected setup to be duplicated.
        /// </summary>
        private void DuplicateSetups()
        {
            // The selection is copied because each duplicate is added to the repository during the
            // loop. When any selected setup has version history, a three-way prompt decides: Yes
            // copies history too, No copies only the file, Cancel stops; without history all are
            // copied without asking.
            var selectedSetups = SelectedSetups.ToList();
            var shouldDuplicateSetup = true;
            var duplicateVersionHistory = false;

            if (selectedSetups.Any(x => m_setupVersionControl.AnyVersionHistory(x.Name)))
            {
                var message = string.Format(CultureInfo.CurrentCulture, SetupResources.SetupRepositoryViewModel_ConfirmSetupDuplicationVersionHistoryMessage,
                                            string.Join(Environment.NewLine, selectedSetups.Select(s => s.Name)));

                var confirmResult = m_styledMessageBoxHelper.Show(m_ownerWindow, message, SetupResources.SetupRepositoryViewModel_ConfirmSetupDuplicationCaption,
                                                                  MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                                                  (Style)m_currentApplicationWrapper.FindResource("DuplicateSetupWithVersionHistoryStyle"));

                shouldDuplicateSetup = confirmResult != MessageBoxResult.Cancel;
                duplicateVersionHistory = confirmResult == MessageBoxResult.Yes;
            }

            if (shouldDuplicateSetup)
            {
                foreach (var selectedSetup in selectedSetups)
                    DuplicateSetup(selectedSetup.FilePath, "Copy", duplicateVersionHistory);

                UpdateCanExecuteSetupCommands();
            }
        }

        /// <summary>
        /// Copies into a free name built from the source name and suffix. Version history, when
        /// wanted, is copied before the file; otherwise the copy's version is reset once the file
        /// exists. Dismissed-update records are copied too, and the entry is added without touching
        /// the selection.
        /// </summary>
        private void DuplicateSetup(string sourceFilePath, string suffix, bool duplicateVersionHistory)
        {
            var destinationFilePath = FormatDuplicateSetupFilePath(sourceFilePath, suffix);
            try
            {
                if (duplicateVersionHistory)
                    m_setupVersionControl.SaveAs(sourceFilePath, destinationFilePath);

                // No overwrite: if a file with the generated name exists on disk but not in the
                // list, Copy throws IOException, which is reported below.
                File.Copy(sourceFilePath, destinationFilePath, false);
                m_dismissedUpdates.DuplicateCachedSetup(sourceFilePath, destinationFilePath);

                if (!duplicateVersionHistory)
                    m_setupVersionControl.ResetVersion(destinationFilePath);

                AddOrSelectViewModelAsNecessary(destinationFilePath, false);
            }
            catch (IOException ex)
            {
                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_CopyingASetup);
            }
            catch (UnauthorizedAccessException ex)
            {
                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_CopyingASetup);
            }
            catch (FileFormatException ex)
            {
                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_CopyingASetup);
            }
        }

        /// <summary>
        /// "Pump" with suffix "Copy" gives the setups directory path for "Pump - Copy" plus the
        /// package extension, or a numbered variant when that name is taken.
        /// </summary>
        public string FormatDuplicateSetupFilePath(string sourceFilePath, string suffix)
        {
            var currentName = Path.GetFileNameWithoutExtension(sourceFilePath);
            return GetFullPathFromSetupName(GenerateUniqueName(currentName, suffix));
        }

        /// <summary>
        /// Tries "Name - suffix", then "Name - suffix (2)", "(3)" and so on until no entry has that
        /// exact name. With "Pump - Copy" taken, index 1 fails and index 2 gives "Pump - Copy (2)".
        /// Names are checked against the in-memory list, case-sensitively, not against the disk.
        /// </summary>
        private string GenerateUniqueName(string setupName, string suffix)
        {
            string uniqueName;
            var index = 1;
            do
            {
                uniqueName = index == 1 ?
                    string.Format(CultureInfo.InvariantCulture, "{0} - {1}", setupName, suffix) :
                    string.Format(CultureInfo.InvariantCulture, "{0} - {1} ({2})", setupName, suffix, index);

                index++;

            } while (SetupsInRepository.Any(x => x.Name == uniqueName));

            return uniqueName;
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes a setup to be imported.
        /// </summary>
        public ParameterlessCommand ImportSetupCommand
        {
            get;
            private set;
        }
        /// <summary>
        /// Causes a setup to be imported.
        /// </summary>
        private void ImportSetup()
        {
            IEnumerable<string> sourceFilePaths;
            // Imports each chosen file under its trimmed file name; names that are empty after
            // trimming are reported and skipped. One try wraps the whole loop, so an IO, access or
            // format error stops the remaining files once it has been reported.
            if (m_fileDialogDisplayer.Open(null, s_ImportDialogSetupPackageFilter, out sourceFilePaths) == DialogResult.OK)
            {
                using (new OverrideCursor(Cursors.Wait))
                {
                    try
                    {
                        foreach (var sourceFilePath in sourceFilePaths)
                        {
                            // GetFileNameWithoutExtension returns null only for a null path, hence
                            // the conditional access.
                            var setupName = Path.GetFileNameWithoutExtension(sourceFilePath)?.Trim();
                            //check if extracting name from file was successful
                            if(!string.IsNullOrWhiteSpace(setupName))
                                ImportFile(sourceFilePath, setupName);
                            else
                                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, new ArgumentException("The setup name is empty"), SetupResources.ErrorWhen_ImportingASetup);
                        }
                    }
                    catch (IOException ex)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_ImportingASetup);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_ImportingASetup);
                    }
                    catch (FileFormatException ex)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_ImportingASetup);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes a setup's metadata to be changed.
        /// </summary>
        public ParameterlessCommand ChangeMetadataCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Prompts for which metadata should be used for the given setup, then changes the setup's
        /// metadata.
        /// </summary>
        private void ChangeMetadata()
        {
            // Single() needs exactly one selection, which the command's enabled state enforces.
            var setup = SelectedSetups.Single();
            PromptChangeMetadata(setup.FilePath);
        }

        /// <summary>
        /// Does nothing when setup updates are disallowed. The accept callback sets DialogResult
        /// true before closing and the cancel callback only closes, so only acceptance runs the
        /// change. Accepting can first duplicate the setup as a backup and afterwards offer a new
        /// version entry.
        /// </summary>
        internal void PromptChangeMetadata(string setupFilePath)
        {
            if (AllowSetupUpdates)
            {
                var changeMetadataDialog = new ChangeMetadataWindow {Owner = m_currentApplicationWrapper.MainWindow};
                // The setup's metadata is made sure of in the cache before the view model, which
                // is given the cache, is created.
                m_metadataCache.EnsureMetadataIsCached(setupFilePath);

                var changeMetadataViewModel = new ChangeMetadataViewModel(
                    m_metadataCache, setupFilePath, QualefenDomain.IsOnQualefenDomain,
                    () =>
                    {
                        changeMetadataDialog.DialogResult = true;
                        changeMetadataDialog.Close();
                    },
                    () => changeMetadataDialog.Close(), m_currentApplicationWrapper, m_styledMessageBoxHelper,
                    m_setupVersionControl);
                changeMetadataDialog.DataContext = changeMetadataViewModel;
                if (changeMetadataDialog.ShowDialog() == true)
                {
                    if (changeMetadataViewModel.CreateBackup)
                    {
                        // The backup gets the "Original" suffix, for example "Pump - Original", or
                        // "Pump - Original (2)" if that is taken, without version history.
                        DuplicateSetup(setupFilePath, "Original", false);
                    }

                    ChangeMetadata(setupFilePath, changeMetadataViewModel.TargetMetadata.Key);

                    if (changeMetadataViewModel.CreateNewVersion)
                    {
                        // Single expects exactly one entry with this exact path.
                        var setup = SetupsInRepository.Single(x => x.FilePath == setupFilePath);
                        using (var setupVersionViewModel = new CreateSetupInRepositoryVersionViewModel(m_setupVersionControl, m_changelogDialogDisplayer, m_styledMessageBoxHelper, m_currentApplicationWrapper, setup))
                        {
                            // The description is prefilled with the setup name and the target
                            // metadata version; the window then decides whether a version is
                            // created.
                            setupVersionViewModel.Description = string.Format(CultureInfo.CurrentCulture, SetupResources.SetupRepositoryViewModel_NewVersionAfterMetadataChangeCaption, setup.Name, changeMetadataViewModel.TargetMetadata.Key.MetadataVersion);

                            var createSetupInRepositoryVersionWindow = new CreateSetupVersionWindow(setupVersionViewModel)
                            {
                                Owner = m_currentApplicationWrapper.MainWindow
                            };

                            createSetupInRepositoryVersionWindow.ShowDialog();
                        }
                    }
                }
                UpdateCanExecuteSetupCommands();
            }
        }

        /// <summary>
        /// Rewrites the setup to the target metadata under a backup: the backup is created first,
        /// Change runs, and only then is the backup marked as succeeded and the dismissed-update
        /// cache refreshed. If Change throws, both of those steps are skipped and the backup is
        /// disposed unmarked.
        /// </summary>
        internal void ChangeMetadata(string setupFilePath, MetadataKey targetMetadata)
        {
            using (new OverrideCursor(Cursors.Wait))
            {
                // ChangeCommands derives from MarshalByRefObject, so the instance the cache
                // creates can be used through a proxy across an application-domain boundary.
                var cmds = m_metadataCache.CreateInstanceAndUnwrap<ChangeCommands>(targetMetadata);
                using (var backup = m_setupBackup.Create(setupFilePath))
                {
                    // Auto-coding files are passed only when the key has an auto-coding part;
                    // otherwise null.
                    string? aType = targetMetadata.AutoCodingKey != null
                                        ? m_metadataCache.GetAutoCodingFilesDirectory(targetMetadata.AutoCodingKey)
                                        : null;

                    // Base metadata files come from the key's base metadata, kept apart from the
                    // auto-coding directory.
                    cmds.Change(setupFilePath,
                                m_metadataCache.GetMetadataFilesDirectory(targetMetadata.BaseMetadataKey), aType,
                                targetMetadata);
                    backup.MarkSaveSucceeded();
                    SetupsInRepository.Single(s => s.FilePath == setupFilePath).UpdateDismissedMetadataUpdateCache();
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes a setup to be exported.
        /// </summary>
        public ParameterlessCommand ExportSetupCommand
        {
            get;
            private set;
        }
        /// <summary>
        /// Causes a setup to be exported.
        /// </summary>
        private void ExportSetup()
        {
            // Copies the selected file to the chosen path, overwriting any file there; the
            // repository itself is unchanged. The dialog starts in the setups directory with the
            // setup's name filled in.
            var setup = SelectedSetups.Single();
            string destinationFilePath;

            if (m_fileDialogDisplayer.Save(null, s_ExportDialogSetupPackageFilter, SetupSectionViewModel.SetupsDirectory, setup.Name, out destinationFilePath) == DialogResult.OK)
            {
                using (new OverrideCursor(Cursors.Wait))
                {
                    try
                    {
                        File.Copy(setup.FilePath, destinationFilePath, true);
                    }
                    catch (IOException otherEx)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, otherEx, SetupResources.ErrorWhen_ExportingASetup);
                    }
                    catch (UnauthorizedAccessException otherEx)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, otherEx, SetupResources.ErrorWhen_ExportingASetup);
                    }
                    catch (FileFormatException otherEx)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, otherEx, SetupResources.ErrorWhen_ExportingASetup);
                    }
                }
            }

            UpdateCanExecuteSetupCommands();
        }

        public ParameterlessCommand ChangeSetupVariantCommand
        {
            get;
            private set;
        }

        private void ChangeSetupVariant()
        {
            var setup = SelectedSetups.Single();
            ChangeSetupVariant(setup.FilePath, setup.DeviceName);
        }

        /// <summary>
        /// Needs no instance state; shows the variant dialog modally over the main window for the
        /// given file and device.
        /// </summary>
        internal static void ChangeSetupVariant(string setupFile, string deviceName)
        {
            var vm = new ChangeVariantViewModel(setupFile, deviceName);
            var dlg = new ChangeVariantWindow(vm);
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes a setup to be opened.
        /// </summary>
        public ParameterlessCommand OpenSetupsCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Causes a setup to be opened.
        /// </summary>
        private void OpenSetups()
        {
            // Only Normal and ReadOnly entries are opened; entries already open are skipped. A
            // setup without a variant first shows the variant dialog, and dismissing it skips that
            // setup.
            foreach (var setupToOpen in
                    SelectedSetups.ToList().Where(s => s.State == SetupInRepositoryState.Normal || s.State == SetupInRepositoryState.ReadOnly))
            {
                bool lockAfterOpening;
                if (DetermineCanOpen(setupToOpen, out lockAfterOpening))
                {
                    var result = true;
                    if (!setupToOpen.HasVariant)
                    {
                        var vm = new ChangeVariantViewModel(setupToOpen.FilePath, setupToOpen.DeviceName);
                        var dlg = new ChangeVariantWindow(vm)
                        {
                            Owner = Application.Current.MainWindow,
                            Title = string.Format(CultureInfo.CurrentCulture, SetupResources.ChangeVariantTitleWithSetupName, setupToOpen.Name)
                        };
                        // True only when the variant dialog was accepted; otherwise the setup
                        // stays closed.
                        result = dlg.ShowDialog()!.Value;
                    }

                    if (result)
                    {
                        var setup = m_parent.OpenSetup(setupToOpen.FilePath, setupToOpen.IsReadOnly);
                        if (setup != null)
                        {
                            if (lockAfterOpening)
                            {
                                // An empty lockable setup is saved first and then locked; if
                                // either step fails the tab is closed again and the error shown,
                                // so the setup does not stay open unlocked.
                                if (m_parent.SaveSetup(setup))
                                {
                                    if (!setupToOpen.Lock())
                                    {
                                        m_parent.CloseSetup(setup);
                                        MessageBox.Show(m_ownerWindow,
                                                        SetupResources.LockableSetupMustBeLockedBeforeItCanBeOpened,
                                                        ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK,
                                                        MessageBoxImage.Error);
                                    }
                                }
                                else
                                {
                                    m_parent.CloseSetup(setup);
                                    MessageBox.Show(m_ownerWindow,
                                        SetupResources.LockableSetupMustBeLockedBeforeItCanBeOpened,
                                        ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK,
                                        MessageBoxImage.Error);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // DetermineCanOpen refused: the protection codes differ, or the lock it tried
                    // failed.
                    MessageBox.Show(m_ownerWindow, SetupResources.LockableSetupMustBeLockedBeforeItCanBeOpened, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Last() needs a selection, which the command's enabled state guarantees. The tab
            // switch happens only if the last selected entry ended up Open, either just opened or
            // open already.
            var last = SelectedSetups.Last();
            if(last.State == SetupInRepositoryState.Open)
            {
                //switch to open setup view
                m_parent.NavigateTo(last.FilePath);
            }

            UpdateCanExecuteSetupCommands();
        }

        /// <summary>
        /// Decides for lockable setups that are not yet locked: with matching protection codes, an
        /// empty one may open and is locked after saving, while a non-empty one is locked now and
        /// opens only if that works; with other codes it cannot open. Setups that cannot lock or
        /// are already locked open without a lock step. Lock is called here, so calling this can
        /// change the file's lock state.
        /// </summary>
        private static bool DetermineCanOpen(SetupInRepositoryViewModel setupToOpen, out bool lockAfterOpening)
        {
            var canOpen = true;
            lockAfterOpening = false;
            if (setupToOpen.SupportsLocking && !setupToOpen.IsLocked)
            {
                if (setupToOpen.ProtectionCodesMatch)
                {
                    if (setupToOpen.IsEmpty)
                    {
                        lockAfterOpening = true;
                    }
                    else
                    {
                        canOpen = setupToOpen.Lock();
                    }
                }
                else
                {
                    canOpen = false;
                }
            }

            return canOpen;
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes a setup to be deleted.
        /// </summary>
        public ParameterlessCommand DeleteSetupsCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Causes a setup to be deleted.
        /// </summary>
        internal void DeleteSetups()
        {
            // Select only selected setups that are not open
            var currentSelectedSetups = SelectedSetups;
            var openSetups = currentSelectedSetups.Where(s => s != null && s.State == SetupInRepositoryState.Open).ToList();
            var closedSetups = currentSelectedSetups.Except(openSetups).ToList();

            // Open setups are kept out of deletion and reported afterwards; only closed ones are
            // confirmed.
            if (closedSetups.Any())
            {
                bool shouldDelete;
                var deleteVersionHistory = false;

                // With history on any of them: Yes deletes the files and their history, No deletes
                // the files but keeps history, Cancel does nothing. Without history a plain Yes/No
                // is asked.
                if (closedSetups.Any(x => m_setupVersionControl.AnyVersionHistory(x.Name)))
                {
                    var message = string.Format(
                        CultureInfo.CurrentCulture, SetupResources.SetupRepositoryViewModel_ConfirmSetupDeleteVersionHistoryMessage,
                        string.Join(Environment.NewLine, closedSetups.Select(s => s.Name)));

                    var confirmResult = m_styledMessageBoxHelper.Show(
                        m_ownerWindow, message, SetupResources.SetupRepositoryViewModel_ConfirmSetupDeletionCaption,
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                        (Style)m_currentApplicationWrapper.FindResource("DeleteSetupWithVersionHistoryStyle"));

                    shouldDelete = confirmResult != MessageBoxResult.Cancel;
                    deleteVersionHistory = confirmResult == MessageBoxResult.Yes;

                }
                else
                {
                    var message = string.Format(CultureInfo.CurrentCulture, SetupResources.SetupRepositoryViewModel_ConfirmSetupDeletionMessage, string.Join(Environment.NewLine, closedSetups.Select(s => s.Name)));
                    shouldDelete = m_styledMessageBoxHelper.Show(m_ownerWindow, message,
                                                                 SetupResources.SetupRepositoryViewModel_ConfirmSetupDeletionCaption,
                                                                 MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                                                                    MessageBoxResult.Yes;
                }

                if (shouldDelete)
                {
                    using (new OverrideCursor(Cursors.Wait))
                    {
                        // Each setup is deleted on its own; DeleteSetup reports its own failures,
                        // so the loop carries on.
                        foreach (var closedSetup in closedSetups)
                            DeleteSetup(closedSetup, deleteVersionHistory);
                    }
                }
            }

            // Alert the user if they selected to delete an open setup
            if (openSetups.Any())
                MessageBox.Show(m_ownerWindow, SetupResources.SetupRepositoryViewModel_DeleteFailedSetupOpenMessage, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);

            UpdateCanExecuteSetupCommands();
        }

        /// <summary>
        /// Three outcomes: history deleted and the file deleted; or the current version removed
        /// from history and a stored version restored over the file, which keeps the file and its
        /// favourite mark; or, with no history or a failed restore, the file deleted and its
        /// favourite mark dropped. The entry itself is updated later by the watcher.
        /// </summary>
        private void DeleteSetup(SetupInRepositoryViewModel setupToDelete, bool deleteVersionHistory)
        {
            try
            {
                var setupRestored = false;
                var hasVersionHistory = m_setupVersionControl.AnyVersionHistory(setupToDelete.Name);

                if (hasVersionHistory && deleteVersionHistory)
                {
                    m_setupVersionControl.DeleteVersionHistory(setupToDelete.Name);
                }
                else if (hasVersionHistory)
                {
                    m_setupVersionControl.DeleteVersion(setupToDelete.Name, setupToDelete.ManufacturerVersion, setupToDelete.Version);

                    setupRestored = m_setupVersionControl.TryRestore(setupToDelete.Name, setupToDelete.FilePath);
                }

                if (!setupRestored)
                {
                    File.Delete(setupToDelete.FilePath);
                    m_favoriteSetups.Remove(setupToDelete.Name);
                }
            }
            catch (IOException ex)
            {
                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_DeletingASetup);
            }
            catch (UnauthorizedAccessException ex)
            {
                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_DeletingASetup);
            }
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes the setups to be compared.
        /// </summary>
        public ParameterlessCommand CompareSetupsCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Causes the setups to be compared.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CompareSetups()
        {
            // Outside a debugger every exception from the comparison is logged and shown; under a
            // debugger it propagates, so it breaks where it was thrown.
            if (!Debugger.IsAttached)
            {
                try
                {
                    DoCompareSetups();
                }
                catch (Exception ex)
                {
                    FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_GeneratingComparisonReport);
                }
            }
            else
            {
                DoCompareSetups();
            }
        }

        /// <summary>
        /// With one selection the setup is compared with a new empty setup of the same device and
        /// metadata, written to a temporary file; with two, the second takes that role. Setups are
        /// opened through the parent's three-argument OpenSetup, each only if DetermineCanOpen
        /// allows; after saves and pending locks the comparer produces two property sets for the
        /// parent to open, and setups not held as tabs are disposed.
        /// </summary>
        private void DoCompareSetups()
        {
            var setups = SelectedSetups.ToList();
            var comparingWithHiddenSetup = setups.Count == 1;
            // setups[0] relies on the command being enabled only for one or two selections.
            var firstSetupToCompare = setups[0];

            string deviceName = null;
            MetadataKey metadataKey = null;
            string hiddenSetupFilename = null;
            IOuterSetupViewModel hiddenSetup = null;
            var lockSecondSetupAfterOpening = false;

            SetupInRepositoryViewModel secondSetupToCompare = null;
            var canOpenSecondSetup = false;
            if (comparingWithHiddenSetup)
            {
                deviceName = firstSetupToCompare.DeviceName;
                metadataKey = firstSetupToCompare.MetadataKey;
                // A random name in the temp directory keeps repeated comparisons from colliding on
                // one file.
                hiddenSetupFilename = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            }
            else
            {
                secondSetupToCompare = setups[1];
                canOpenSecondSetup = DetermineCanOpen(secondSetupToCompare, out lockSecondSetupAfterOpening);
                if (canOpenSecondSetup)
                    hiddenSetup = m_parent.OpenSetup(secondSetupToCompare.FilePath, false, secondSetupToCompare.IsReadOnly);
            }

            IOuterSetupViewModel firstSetup = null;
            var lockFirstSetupAfterOpening = false;

            var canOpenFirstSetup = DetermineCanOpen(firstSetupToCompare, out lockFirstSetupAfterOpening);
            if (canOpenFirstSetup)
                firstSetup = m_parent.OpenSetup(firstSetupToCompare.FilePath, false, firstSetupToCompare.IsReadOnly);

            if (comparingWithHiddenSetup)
            {
                CreateHiddenSetup(hiddenSetupFilename, deviceName, metadataKey);

                // The empty setup takes the first setup's variant when one is set, through a
                // capabilities token looked up by device, version and variant; no token leaves it
                // unchanged.
                var outerSetup = (OuterSetupViewModel)firstSetup;
                var version = outerSetup.VariantVersion;
                if (version != null)
                {
                    var variant = outerSetup.Variant;
                    var ctp = CapabilitiesTokenCache.Instance.GetTokenFromVariant(deviceName, version, variant);
                    if (ctp != null)
                        SetupPackage.SetVariant(hiddenSetupFilename, ctp);
                }

                hiddenSetup = m_parent.OpenSetup(hiddenSetupFilename, false, false);
            }

            // Proceeds when the first setup opened and, with two selections, the second as well;
            // otherwise the lock message is shown.
            if ((comparingWithHiddenSetup && canOpenFirstSetup) || (canOpenFirstSetup && canOpenSecondSetup))
            {
                if (firstSetup != null && hiddenSetup != null)
                {
                    bool areSetupsSaved;
                    if (comparingWithHiddenSetup)
                    {
                        // Setups that will be locked after opening, or that are empty, are passed
                        // as null so no save prompt appears for them; the empty comparison setup
                        // is saved without asking.
                        areSetupsSaved =
                            m_setupComparer.PromptSaveSetupsIfUnsaved(
                                !lockFirstSetupAfterOpening && !firstSetupToCompare.IsEmpty ? firstSetup : null, null);

                        if (hiddenSetup.HasUnsavedChanges)
                        {
                            hiddenSetup.Save();
                        }
                    }
                    else
                    {
                        areSetupsSaved =
                            m_setupComparer.PromptSaveSetupsIfUnsaved(
                                !lockFirstSetupAfterOpening && !firstSetupToCompare.IsEmpty ? firstSetup : null,
                                !lockSecondSetupAfterOpening && !secondSetupToCompare.IsEmpty ? hiddenSetup : null);
                    }

                    if (areSetupsSaved)
                    {
                        // Pending locks run only after the save prompt succeeded: a
                        // lock-after-open setup is saved through the parent and then locked. The
                        // empty comparison setup is locked when the first setup is locked, so both
                        // sides are locked alike.
                        if (lockFirstSetupAfterOpening)
                        {
                            m_parent.SaveSetup(firstSetup);
                            firstSetupToCompare.Lock();
                        }
                        if (comparingWithHiddenSetup && firstSetupToCompare.IsLocked)
                        {
                            SetupPackageExtensions.Lock(hiddenSetup.FilePath);
                        }
                        else if (!comparingWithHiddenSetup && lockSecondSetupAfterOpening)
                        {
                            m_parent.SaveSetup(hiddenSetup);
                            secondSetupToCompare.Lock();
                        }

                        // The empty comparison setup is titled with the empty-setup text instead
                        // of its random file name.
                        if (comparingWithHiddenSetup)
                            hiddenSetup.Title = Resources.TitleForEmptySetup;

                        ISetupComparisonProperties originalSetupComparisonProperties,
                                                   modifiedSetupComparisonProperties;

                        // The second side's emptiness counts only with two selections; the &&
                        // short-circuit keeps secondSetupToCompare, null with one selection, from
                        // being read.
                        m_setupComparer.GenerateComparison(
                            firstSetup, firstSetupToCompare.IsEmpty, hiddenSetup,
                            !comparingWithHiddenSetup && secondSetupToCompare.IsEmpty,
                            out originalSetupComparisonProperties, out modifiedSetupComparisonProperties);

                        // A comparison tab is opened only when both property sets came back.
                        if (originalSetupComparisonProperties != null && modifiedSetupComparisonProperties != null)
                            m_parent.OpenSetupComparison(originalSetupComparisonProperties,
                                                         modifiedSetupComparisonProperties,
                                                         comparingWithHiddenSetup);
                    }
                }

                // Disposed unless the parent holds them as tabs, for example when the first setup
                // was already open.
                DisposeIfNotOpen(firstSetup);
                DisposeIfNotOpen(hiddenSetup);
            }
            else
            {
                MessageBox.Show(m_ownerWindow, SetupResources.LockableSetupMustBeLockedBeforeItCanBeOpenedMultiple, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates an empty package only when the metadata key is set and its endianness is known;
        /// failures are logged as warnings and not shown, and DoCompareSetups still goes on to open
        /// the path.
        /// </summary>
        private void CreateHiddenSetup(string filePath, string deviceName, MetadataKey metadataKey)
        {
            var directory = m_metadataCache.GetMetadataFilesDirectory(metadataKey);
            var isLittleEndian = m_metadataCache.GetIsLittleEndian(metadataKey);
            if (metadataKey != null && isLittleEndian != null)
            {
                try
                {
                    MetadataPackage.Create(filePath, directory, metadataKey, deviceName, isLittleEndian.Value, null);
                }
                catch (ArgumentException ex)
                {
                    AddToLog(ex);
                }
                catch (FileFormatException ex)
                {
                    AddToLog(ex);
                }
                catch (IOException ex)
                {
                    AddToLog(ex);
                }
                catch (NotSupportedException ex)
                {
                    AddToLog(ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    AddToLog(ex);
                }
            }
        }

        private static void AddToLog(Exception ex)
        {
            DordaVio.Diagnostics.Log.Add(Severity.Warning, s_logSource, "Failed to create setup from metadata: {0}", ex.Message);
        }

        /// <summary>
        /// Setups the parent shows as tabs are left alone; the rest were opened only for this
        /// comparison.
        /// </summary>
        private void DisposeIfNotOpen(IOuterSetupViewModel setup)
        {
            if (setup != null && !m_parent.Tabs.Contains(setup))
            {
                setup.Dispose();
            }
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes the setups to be refreshed.
        /// </summary>
        public ParameterlessCommand RefreshSetupsCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Causes the setups to be refreshed.
        /// </summary>
        private void RefreshSetups()
        {
            // Full reload from disk, keeping the current selection by path.
            CreateSetupsInRepository();
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> that causes a merge file to be applied to the currently selected
        /// setup.
        /// </summary>
        public ParameterlessCommand ApplyMergeFileCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Causes a merge file to be applied to the currently selected setup.
        /// </summary>
        private void ApplyMergeFile()
        {
            // Single() needs exactly one selection; the merge view model is disposed when the
            // modal window returns.
            var setup = SelectedSetups.Single();
            using (var vm = new ApplyMergeFileViewModel(
                setup.Name, setup.MetadataKey, m_parent, setup.FilePath, m_setupComparisonDialogDisplayer,
                m_fileDialogDisplayer, m_setupVersionControl, m_changelogDialogDisplayer, m_styledMessageBoxHelper, m_currentApplicationWrapper))
            {
                m_setupComparisonDialogDisplayer.ShowApplyMergeFileWindow(vm);
            }
        }

        /// <summary>
        /// Recomputes every command's enabled state from the selection, then raises the derived
        /// properties that depend on the entries.
        /// </summary>
        public void UpdateCanExecuteSetupCommands()
        {
            var selectedSetups = SelectedSetups.ToList();
            var isAtLeastOneSetupSelected = selectedSetups.Any();
            // Only the first selected setup's name is checked against the source and target names
            // of open comparisons.
            var isDistinctSetupSelectedInCompare = isAtLeastOneSetupSelected && m_parent.OpenSetupComparisons.Any(sc => sc.SourceProperties.Name == selectedSetups[0].Name || sc.TargetProperties.Name == selectedSetups[0].Name);
            // True only for one selected entry in Normal state, which is stricter than Rename's
            // check, which also lets Corrupt or IOError entries through.
            var singleItemSelected = selectedSetups.Count == 1 && selectedSetups[0].State == SetupInRepositoryState.Normal;

            // Open needs at least one selection, all Normal, ReadOnly or Open.
            OpenSetupsCommand.IsExecuteDisabled = !isAtLeastOneSetupSelected || selectedSetups.Any(
                s => !(s.State == SetupInRepositoryState.Normal ||
                       s.State == SetupInRepositoryState.ReadOnly ||
                       s.State == SetupInRepositoryState.Open));
            ChangeMetadataCommand.IsExecuteDisabled = !singleItemSelected || !AllowSetupUpdates;
            // Delete, and Duplicate with it, refuse Open or ReadOnly entries and a first entry
            // used in an open comparison.
            DeleteSetupsCommand.IsExecuteDisabled = !isAtLeastOneSetupSelected || selectedSetups.Any(s => s.State == SetupInRepositoryState.Open || s.State == SetupInRepositoryState.ReadOnly) || isDistinctSetupSelectedInCompare;
            DuplicateSetupsCommand.IsExecuteDisabled = DeleteSetupsCommand.IsExecuteDisabled;
            // Rename, and with it Export and Manage Versions, need exactly one entry that is
            // neither Open nor ReadOnly nor in an open comparison.
            RenameSetupCommand.IsExecuteDisabled = selectedSetups.Count != 1 || selectedSetups[0].State == SetupInRepositoryState.Open || selectedSetups[0].State == SetupInRepositoryState.ReadOnly || isDistinctSetupSelectedInCompare;
            ExportSetupCommand.IsExecuteDisabled = RenameSetupCommand.IsExecuteDisabled;
            // selectedSetups[0] is read only when Rename's check passed, which guarantees exactly
            // one entry, because || stops at the first true operand.
            ApplyMergeFileCommand.IsExecuteDisabled = RenameSetupCommand.IsExecuteDisabled || selectedSetups[0].MetadataKey == null || !singleItemSelected;
            ManageSetupVersionsCommand.IsExecuteDisabled = RenameSetupCommand.IsExecuteDisabled;
            // Tag editing follows Open's rule, and also needs no comparison use, loaded tags and
            // no archived entries.
            EditSetupTagsCommand.IsExecuteDisabled =
                OpenSetupsCommand.IsExecuteDisabled || isDistinctSetupSelectedInCompare ||
                selectedSetups.Any(x => x.Tags == null || x.IsArchivedVersion);
            // Three selections disable comparing, and so does a pair in which one entry is Corrupt
            // or IOError.
            CompareSetupsCommand.IsExecuteDisabled = (selectedSetups.Count != 2 && selectedSetups.Count != 1) || selectedSetups.Any(s => s.State == SetupInRepositoryState.Corrupt || s.State == SetupInRepositoryState.IOError);
            ChangeSetupVariantCommand.IsExecuteDisabled = !singleItemSelected;

            // Each ignore pair is enabled when any selected setup has an update of its kind.
            var isMetadataUpdateAvailable = selectedSetups.Any(s => s.IsMetadataUpdateAvailable);
            IgnoreCurrentMetadataUpdatesCommand.IsExecuteDisabled = !isMetadataUpdateAvailable;
            IgnoreAllMetadataUpdatesCommand.IsExecuteDisabled = !isMetadataUpdateAvailable;

            var isModelUpdateAvailable = selectedSetups.Any(s => s.IsModelUpdateAvailable);
            IgnoreCurrentModelUpdatesCommand.IsExecuteDisabled = !isModelUpdateAvailable;
            IgnoreAllModelUpdatesCommand.IsExecuteDisabled = !isModelUpdateAvailable;

            // The expand/collapse commands, the tooltip and the column-visibility properties are
            // also brought up to date here.
            UpdateCanExpandOrCollapseAllCommands();
            OnPropertyChanged(s_changeSetupVariantToolTipPropertyChangedArgs);
            OnPropertyChanged(s_showAutoCodingDetailsChangedArgs);
            OnPropertyChanged(s_showUserVersionPropertyChangedArgs);
            OnPropertyChanged(s_showManufacturerVersionPropertyChangedArgs);
        }

        public ParameterlessCommand EditSetupTagsCommand
        {
            get;
        }

        /// <summary>
        /// Collects each selected setup's current tags by name, shows the editor with all known
        /// tags, and on OK writes back only setups whose sorted tag list changed. The writes run
        /// inside DeferRefreshSelectedItems, whose selection restore is queued at Background
        /// priority, after the resulting view updates.
        /// </summary>
        private void EditSetupTags()
        {
            var selectedSetups = SelectedSetups.ToArray();
            var hasTagsChanged = false;

            var dictionary = new Dictionary<string, IEnumerable<string>>();
            foreach (var setup in selectedSetups)
            {
                // Setup names are the dictionary keys, so a repeated name keeps the first setup's
                // tags as input and is logged.
                if (!dictionary.ContainsKey(setup.Name))
                {
                    dictionary[setup.Name] = setup.Tags.Keys;
                }
                else
                {
                    Log.Add(Severity.Error, s_logSource,
                                            "Duplicate setups detected when editing tags.");
                }
            }

            using (var vm = new EditTagsViewModel(dictionary, Tags, m_tagColorCache))
            {
                if(m_tagsDialogDisplayer.ShowEditTags(vm))
                {
                    using(DeferRefreshSelectedItems())
                    {
                        var tagData = vm.SetupTags;
                        foreach (var setup in selectedSetups)
                        {
                            if (tagData.TryGetValue(setup.Name, out var tags))
                            {
                                var orderedTags = tags.OrderBy(tag => tag, NaturalStringComparer.Instance);
                                // Setups whose tags are unchanged are left alone.
                                if (!setup.Tags.Keys.SequenceEqual(orderedTags))
                                {
                                    setup.SetTags(orderedTags);
                                    hasTagsChanged = true;
                                }
                            }
                        }
                    }
                }
            }

            // The repository-wide tag list is rebuilt only when something changed.
            if(hasTagsChanged)
                PopulateTags();
        }

        /// <summary>
        /// Rebuilds the tag list as the distinct union of every entry's tag keys, naturally
        /// ordered, pushes it to the tag filter and lets the colour cache drop colours of tags no
        /// longer used; entries with null tags are skipped.
        /// </summary>
        private void PopulateTags()
        {
            Tags = SetupsInRepository.Where(x => x?.Tags != null).SelectMany(x => x.Tags.Keys).Distinct().OrderBy(tag => tag, NaturalStringComparer.Instance).ToList();
            m_tagsFilterViewModel.PopulateTags(Tags);
            m_tagColorCache.CleanupExcept(Tags);
        }

        public ParameterlessCommand ShowColumnOptionsCommand
        {
            get;
        }

        /// <summary>
        /// The dialog view model is built on the existing options object; on a true result
        /// ColumnOptions is announced as changed so bindings read it again, without going through
        /// the private setter.
        /// </summary>
        private void ShowColumnOptions()
        {
            var setupsColumnOptionsViewModel = new SetupsColumnOptionsViewModel(m_columnOptions);
            var dialogResult = m_columnOptionsDisplayer.ShowColumnOptions(setupsColumnOptionsViewModel);
            if (dialogResult)
            {
                OnPropertyChanged(s_columnOptionsChangedEventArgs);
            }
        }

        public ParameterlessCommand ManageSetupVersionsCommand
        {
            get;
        }

        private void ManageSetupVersions()
        {
            // Single() needs exactly one selection. Archived entries are rebuilt after the dialog
            // whatever its outcome, since versions may have been added or removed.
            var selectedSetup = SelectedSetups.Single();

            using (var vm = new ManageSetupVersionsViewModel(
                m_setupVersionControl, m_styledMessageBoxHelper, m_currentApplicationWrapper, m_fileDialogDisplayer, selectedSetup, CreateArchivedVersion))
            {
                m_manageSetupVersionsDisplayer.ShowManageSetupVersions(vm);
                RefreshArchivedVersionsIfRequired();
            }
        }

        public ParameterCommand<object> ToggleGroupCommand
        {
            get;
        }

        /// <summary>
        /// Flips one group name in the collapsed set of the current grouping; toggling the same
        /// group twice leaves it expanded.
        /// </summary>
        private void ToggleGroup(object group)
        {
            if (CollapsedGroups.Contains(group))
            {
                CollapsedGroups.Remove(group);
            }
            else
            {
                CollapsedGroups.Add(group);
            }
            UpdateCanExpandOrCollapseAllCommands();
        }

        public ParameterlessCommand ExpandAllCommand
        {
            get;
        }

        private void ExpandAll()
        {
            // Clearing the set expands every group in the current grouping only.
            CollapsedGroups.Clear();
            UpdateCanExpandOrCollapseAllCommands();
        }

        /// <summary>
        /// Enabled only while grouping is on and at least one group is collapsed.
        /// </summary>
        private bool CanExpandAll()
        {
            return GroupBy != SetupGrouping.None && CollapsedGroups.Any();
        }

        public ParameterlessCommand CollapseAllCommand
        {
            get;
        }

        /// <summary>
        /// Adds every current group's name, skipping those already present, so no duplicates build
        /// up.
        /// </summary>
        private void CollapseAll()
        {
            foreach (var group in m_setupsInRepositoryView.Groups.Cast<CollectionViewGroup>().Select(x => x.Name))
            {
                if (!CollapsedGroups.Contains(group))
                {
                    CollapsedGroups.Add(group);
                }
            }
            UpdateCanExpandOrCollapseAllCommands();
        }

        private bool CanCollapseAll()
        {
            // Enabled while the collapsed count differs from the number of groups: with 5 groups
            // and 5 collapsed it is disabled. When Groups is null the lifted comparison with null
            // is true.
            return GroupBy != SetupGrouping.None && CollapsedGroups.Count != m_setupsInRepositoryView.Groups?.Count;
        }

        private void UpdateCanExpandOrCollapseAllCommands()
        {
            ExpandAllCommand.IsExecuteDisabled = !CanExpandAll();
            CollapseAllCommand.IsExecuteDisabled = !CanCollapseAll();
        }

        /// <summary>
        /// The view is created on first request and reused; NaN width and height leave its size to
        /// layout.
        /// </summary>
        public FrameworkElement TabContentView
        {
            get
            {
                if (m_view == null)
                {
                    m_view = new SetupRepositoryView
                             {
                                 DataContext = this,
                                 Width = double.NaN,
                                 Height = double.NaN
                             };
                }
                return m_view;
            }
        }

        #endregion

        /// <summary>
        /// Group descriptions and sorting are rebuilt before the change is announced.
        /// </summary>
        private void OnGroupByChanged()
        {
            UpdateGroupingAndSorting();
            OnPropertyChanged(s_groupByChangedEventArgs);
        }

        private void OnSortDirectionChanged()
        {
            UpdateGroupSorting();
            OnPropertyChanged(s_sortDirectionChangedEventArgs);
        }

        #region Sorting & Grouping
        /// <summary>
        /// Rebuilds group descriptions from scratch inside DeferRefresh, so the view refreshes once
        /// when the inner using ends, and the outer RefreshSelectedItems then restores the
        /// selection. With archived versions shown, entries are grouped by setup name whatever
        /// GroupBy says, so versions of one setup sit together.
        /// </summary>
        private void UpdateGroupingAndSorting()
        {
            using (new RefreshSelectedItems(this))
            {
                using (m_setupsInRepositoryView.DeferRefresh())
                {
                    m_setupsInRepositoryView.GroupDescriptions.Clear();
                    var groupSort = GetComparerForGrouping();

                    if (ShowArchivedVersions)
                    {
                        m_setupsInRepositoryView.GroupDescriptions.Add(new PropertyGroupDescription
                                                                       {
                                                                           Converter =
                                                                               new SetupPropertyGroupDescriptionConverter(
                                                                               this,
                                                                               setup => setup.Name),
                                                                           CustomSort = groupSort
                                                                       });
                    }
                    else
                    {
                        // Device, Project, LastModified and Tags each group through a converter
                        // that is given this instance; None adds no description.
                        switch (GroupBy)
                        {
                            case SetupGrouping.None:
                                // Do no grouping
                                break;
                            case SetupGrouping.Device:
                                m_setupsInRepositoryView.GroupDescriptions.Add(new PropertyGroupDescription
                                                                       {
                                                                           Converter =
                                                                               new SetupPropertyGroupDescriptionConverter(
                                                                               this, setup => setup.DeviceName),
                                                                           CustomSort = groupSort
                                                                       });
                                break;
                            case SetupGrouping.Project:
                                m_setupsInRepositoryView.GroupDescriptions.Add(new PropertyGroupDescription
                                                                       {
                                                                           Converter =
                                                                               new SetupProjectGroupDescriptionConverter(this),
                                                                           CustomSort = groupSort
                                                                       });
                                break;
                            case SetupGrouping.LastModified:
                                m_setupsInRepositoryView.GroupDescriptions.Add(new PropertyGroupDescription
                                                                       {
                                                                           Converter =
                                                                               new SetupPropertyGroupDescriptionConverter(
                                                                               this, setup => setup.LastModifiedWeek),
                                                                           CustomSort = groupSort
                                                                       });
                                break;
                            case SetupGrouping.Tags:
                                m_setupsInRepositoryView.GroupDescriptions.Add(new PropertyGroupDescription
                                                                       {
                                                                           Converter =
                                                                               new SetupTagsGroupDescriptionConverter(this),
                                                                           CustomSort = groupSort
                                                                       });
                                break;
                            default:
                                throw new UnexpectedEnumValueException(nameof(GroupBy), (int)GroupBy, typeof(SetupGrouping));
                        }
                    }

                    // Sort keys are adjusted in the same deferred refresh, since they depend on
                    // whether grouping is on.
                    UpdateSortingInternal();
                }
            }

            UpdateCanExpandOrCollapseAllCommands();
            // CollapsedGroups depends on GroupBy, so bindings are told to fetch the collection for
            // the current mode.
            OnPropertyChanged(nameof(CollapsedGroups));
        }

        /// <summary>
        /// Builds a compound comparer: StandardGroupComparer first, then a name comparer for
        /// archived, device, project or tag groups, or LastModifiedComparer for week groups; every
        /// comparer receives the same direction flag.
        /// </summary>
        private IComparer GetComparerForGrouping()
        {
            var sortDescending = SortDirection == SortDirection.Ascending;
            var groupComparers = new List<IComparer<CollectionViewGroup>> {new StandardGroupComparer(sortDescending) };
            if (ShowArchivedVersions)
            {
                groupComparers.Add(new NaturalStringComparer<CollectionViewGroup>(x => x.Name as string, sortDescending));
            }
            else
            {
                switch(GroupBy)
                {
                    case SetupGrouping.None:
                        // Do nothing
                        break;
                    case SetupGrouping.Device:
                    case SetupGrouping.Project:
                    case SetupGrouping.Tags:
                        groupComparers.Add(new NaturalStringComparer<CollectionViewGroup>(x => x.Name as string, sortDescending));
                        break;
                    case SetupGrouping.LastModified:
                        groupComparers.Add(new LastModifiedComparer(sortDescending));
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(GroupBy), (int)GroupBy, typeof(SetupGrouping));
                }
            }
            return new CompoundComparer<CollectionViewGroup>(groupComparers);
        }

        /// <summary>
        /// Re-applies the sort keys alone, with one deferred refresh and the selection restored
        /// afterwards.
        /// </summary>
        public void UpdateSorting()
        {
            using (new RefreshSelectedItems(this))
            {
                using (m_setupsInRepositoryView.DeferRefresh())
                {
                    UpdateSortingInternal();
                }
            }
        }

        /// <summary>
        /// Edits SortDescriptions in place, so other keys already present are kept. SingleOrDefault
        /// on the SortDescription struct gives a default with a null PropertyName when the key is
        /// absent, hence the IsNullOrWhiteSpace tests; removing that default finds nothing.
        /// </summary>
        private void UpdateSortingInternal()
        {
            var favorite = m_setupsInRepositoryView.SortDescriptions.SingleOrDefault(x => x.PropertyName == nameof(SetupInRepositoryViewModel.IsFavorite));
            if (GroupBy == SetupGrouping.None && !ShowArchivedVersions)
            {
                // Favourites come first only without grouping or archived view: IsFavorite
                // descending moves to the front, and Name ascending is added if it would be alone.
                // [] becomes [IsFavorite desc, Name asc]; [Version desc] becomes [IsFavorite desc,
                // Version desc].
                if (PrioritizeFavorites)
                {
                    m_setupsInRepositoryView.SortDescriptions.Remove(favorite);
                    m_setupsInRepositoryView.SortDescriptions.Insert(0, new SortDescription(nameof(SetupInRepositoryViewModel.IsFavorite), ListSortDirection.Descending));

                    if (m_setupsInRepositoryView.SortDescriptions.Count == 1)
                        m_setupsInRepositoryView.SortDescriptions.Add(new SortDescription(nameof(SetupInRepositoryViewModel.Name), ListSortDirection.Ascending));
                }
                else if (!string.IsNullOrWhiteSpace(favorite.PropertyName) && m_setupsInRepositoryView.SortDescriptions.Count > 1)
                {
                    // Without prioritising, IsFavorite is dropped only when other keys remain; a
                    // lone IsFavorite key is removed by the else branch only once grouping or the
                    // archived view applies.
                    m_setupsInRepositoryView.SortDescriptions.Remove(favorite);
                }
            }
            else
            {
                // Grouping or archived view never sorts by favourite.
                m_setupsInRepositoryView.SortDescriptions.Remove(favorite);
            }

            // An empty sort always ends up as Name ascending.
            if (m_setupsInRepositoryView.SortDescriptions.Count == 0)
            {
                m_setupsInRepositoryView.SortDescriptions.Add(new SortDescription(nameof(SetupInRepositoryViewModel.Name), ListSortDirection.Ascending));
            }

            // Archived view puts current files before archived ones and newer versions first. From
            // [Name asc] this yields [Name asc, IsArchivedVersion asc, Version desc,
            // ManufacturerVersion desc]; with Version already a key, [Name asc, Version desc]
            // becomes [IsArchivedVersion asc, Name asc, Version desc] before ManufacturerVersion
            // desc is appended.
            if (ShowArchivedVersions)
            {
                // Already set up for the archived view: nothing is added, not even
                // ManufacturerVersion.
                if (m_setupsInRepositoryView.SortDescriptions.Any(x => x.PropertyName == nameof(SetupInRepositoryViewModel.IsArchivedVersion)))
                    return;

                var versionSortDescription = m_setupsInRepositoryView.SortDescriptions.SingleOrDefault(x => x.PropertyName == nameof(SetupInRepositoryViewModel.Version));

                if (!string.IsNullOrWhiteSpace(versionSortDescription.PropertyName))
                {
                    var versionIndex = m_setupsInRepositoryView.SortDescriptions.IndexOf(versionSortDescription);
                    m_setupsInRepositoryView.SortDescriptions.Insert(Math.Max(versionIndex - 1, 0), new SortDescription(nameof(SetupInRepositoryViewModel.IsArchivedVersion), ListSortDirection.Ascending));
                }
                else
                {
                    m_setupsInRepositoryView.SortDescriptions.Add(new SortDescription(nameof(SetupInRepositoryViewModel.IsArchivedVersion), ListSortDirection.Ascending));
                    m_setupsInRepositoryView.SortDescriptions.Add(new SortDescription(nameof(SetupInRepositoryViewModel.Version), ListSortDirection.Descending));
                }

                if (m_setupsInRepositoryView.SortDescriptions.Any(x => x.PropertyName == nameof(SetupInRepositoryViewModel.ManufacturerVersion)))
                    return;

                m_setupsInRepositoryView.SortDescriptions.Add(new SortDescription(nameof(SetupInRepositoryViewModel.ManufacturerVersion), ListSortDirection.Descending));

                return;
            }

            // Leaving the archived view removes the IsArchivedVersion key; Version and
            // ManufacturerVersion keys added for it stay.
            var archivedVersionSortDescription = m_setupsInRepositoryView.SortDescriptions.SingleOrDefault(x => x.PropertyName == nameof(SetupInRepositoryViewModel.IsArchivedVersion));

            m_setupsInRepositoryView.SortDescriptions.Remove(archivedVersionSortDescription);
        }

        /// <summary>
        /// Changes only the group order: each existing group description gets a freshly built
        /// comparer, and nothing happens without grouping.
        /// </summary>
        private void UpdateGroupSorting()
        {
            using (new RefreshSelectedItems(this))
            {
                using (m_setupsInRepositoryView.DeferRefresh())
                {
                    if (m_setupsInRepositoryView.GroupDescriptions.Any())
                    {
                        var groupSort = GetComparerForGrouping();

                        foreach (var group in m_setupsInRepositoryView.GroupDescriptions)
                        {
                            group.CustomSort = groupSort;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Groups is null while no grouping is set, so nothing is loaded then. The current non-null
        /// group names go to the persistence loader, and whatever it returns is added to the
        /// current grouping's collapsed set.
        /// </summary>
        private void LoadCollapsedGroups()
        {
            if (m_setupsInRepositoryView.Groups != null)
            {
                CollapsedGroups.AddRange(
                    CollapsedSetupGroupPersistence.Load(m_setupsInRepositoryView.Groups.Cast<CollectionViewGroup>().Select(x => x.Name).Where(x => x != null)));
            }
            UpdateCanExpandOrCollapseAllCommands();
        }

        /// <summary>
        /// Creates each grouping's collapsed set on first request and keeps it for later switches
        /// back to that mode.
        /// </summary>
        private ObservableCollection<object> GetGroupingCache(SetupGrouping grouping)
        {
            if (!m_collapsedSetupGroupsCache.TryGetValue(grouping, out var groups))
            {
                m_collapsedSetupGroupsCache[grouping] = groups = new ObservableCollection<object>();
            }
            return groups;
        }

        /// <summary>
        /// Same as RefreshSelectedItems, except that the selection restore is queued on the
        /// dispatcher at Background priority instead of running at dispose.
        /// </summary>
        public IDisposable DeferRefreshSelectedItems()
        {
            return new RefreshSelectedItems(this, true);
        }

        /// <summary>
        /// Snapshots the selection when built and, on dispose, re-adds each snapshot entry that is
        /// still in the repository but no longer selected. It never removes anything, and entries
        /// no longer in the repository are not re-added.
        /// </summary>
        private sealed class RefreshSelectedItems
            : IDisposable
        {
            private readonly List<SetupInRepositoryViewModel> m_selectedSetups;
            private readonly SetupRepositoryViewModel m_repositoryViewModel;
            private readonly bool m_dispatch;

            public RefreshSelectedItems(SetupRepositoryViewModel repositoryViewModel, bool dispatch = false)
            {
                m_repositoryViewModel = repositoryViewModel;
                m_dispatch = dispatch;
                // ToList copies, so later changes to SelectedSetups do not alter the snapshot.
                m_selectedSetups = repositoryViewModel.SelectedSetups.ToList();
            }

            public void Dispose()
            {
                if (m_dispatch)
                {
                    m_repositoryViewModel.m_dispatcher.BeginInvoke(new Action(SetSelectedItems),
                        DispatcherPriority.Background);
                }
                else
                {
                    SetSelectedItems();
                }
            }

            private void SetSelectedItems()
            {
                foreach (SetupInRepositoryViewModel setup in m_selectedSetups)
                {
                    if (m_repositoryViewModel.SetupsInRepository.Contains(setup) &&
                        !m_repositoryViewModel.SelectedSetups.Contains(setup))
                    {
                        m_repositoryViewModel.SelectedSetups.Add(setup);
                    }
                }
            }
        }

        /// <summary>
        /// Captured on the constructing thread; every BeginInvoke here uses it, so watcher, timer,
        /// filter and selection work all run on that thread.
        /// </summary>
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// One collapsed set per grouping mode, created on first use by GetGroupingCache.
        /// </summary>
        private readonly Dictionary<SetupGrouping, ObservableCollection<object>> m_collapsedSetupGroupsCache = new Dictionary<SetupGrouping, ObservableCollection<object>>();
        /// <summary>
        /// Paths waiting for the debounced timer pass, without duplicates; written from watcher
        /// threads and read on the dispatcher, always under m_modifiedFilesLock.
        /// </summary>
        private readonly List<string> m_modifiedFiles = new List<string>();
        private readonly object m_modifiedFilesLock = new object();

        private readonly SetupSectionViewModel m_parent;
        private readonly IDeviceNameCache m_deviceNameCache;
        private readonly Window m_ownerWindow;

        private readonly Metadata.MetadataCache m_metadataCache;
        private readonly ListCollectionView m_setupsInRepositoryView;
        private readonly ICommsManager m_commsManager;
        private readonly ICurrentApplicationWrapper m_currentApplicationWrapper;
        private readonly IStyledMessageBoxHelper m_styledMessageBoxHelper;
        private readonly ISetupComparer m_setupComparer;
        private readonly IAutoSetupBackupFactory m_setupBackup;
        private readonly IDismissedSetupUpdatesCache m_dismissedUpdates;
        private readonly ITagsDialogDisplayer m_tagsDialogDisplayer;
        private readonly IFavoriteSetups m_favoriteSetups;
        private readonly ISetupsColumnOptionsDisplayer m_columnOptionsDisplayer;
        private readonly IManageSetupVersionsDisplayer m_manageSetupVersionsDisplayer;
        private readonly ISetupVersionControl m_setupVersionControl;
        private readonly IFileDialogDisplayer m_fileDialogDisplayer;
        private readonly IChangelogDialogDisplayer m_changelogDialogDisplayer;
        private readonly ISetupComparisonDialogDisplayer m_setupComparisonDialogDisplayer;
        private readonly ITagColorCache m_tagColorCache;
        private readonly SideMenuViewModel m_sideViewModel;

        private SetupRepositoryView m_view;
        private bool m_areSetupUpdatesAvailable;
        private string m_setupUpdateText;
        private FileSystemWatcher m_fileSystemWatcher;
        private Timer m_fileChangedTimer;
        private SetupFilter m_setupFilter;
        private TagsFilterViewModel m_tagsFilterViewModel;
        private ISetupsColumnOptions m_columnOptions;
        private IEnumerable<string> m_tags;
        private ChangelogHistoryMenuItem m_changelogHistoryItem;
        private bool m_showArchivedSetupVersions;
        private bool m_initialized;
        private bool m_presented;

        /// <summary>
        /// Quiet period, in milliseconds, that must pass after the last Changed or Created event
        /// before pending paths are processed.
        /// </summary>
        private const int s_fileChangedIdleTimeoutMs = 500;
        private const string s_logSource = nameof(SetupRepositoryViewModel);

        /// <summary>
        /// Thin wrapper around MetadataPackage.Change, created through the metadata cache so the
        /// change runs on the instance the cache returns.
        /// </summary>
        private class ChangeCommands : MarshalByRefObject
        {
            public void Change(
                string setupFilePath, string metadataFilesDirectory, string? autoCodingFilesDirectory,
                MetadataKey key)
            {
                MetadataPackage.Change(
                    setupFilePath, metadataFilesDirectory, autoCodingFilesDirectory, key);
            }
        }

        /// <summary>
        /// States of AddSetup's loop: only ChooseAnotherNameAndRepeat runs it again, and the others
        /// end it after their switch case.
        /// </summary>
        private enum ImportFileAlgorithmAction
        {
            ChooseAnotherNameAndRepeat,
            ImportThenFinish,
            Finished,
            AlreadyExists,
        }

        /// <summary>
        /// Result of IsNameInUse; InUseDifferentCase lets RenameSetup accept names that match an
        /// existing one only apart from case.
        /// </summary>
        private enum FileNameUsage
        {
            NotInUse,
            InUse,
            InUseDifferentCase,
        }
    }
}
