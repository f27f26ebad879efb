/*
 * Manages the setup section's tab strip: open setups, open setup comparisons and the repository
 * tab, which is placed last by every rebuild. Opening a setup goes through OpenSetup, which first
 * offers to restore a backup and then calls DoOpenSetup; adding to OpenSetups fires
 * DetermineSelectedItem, which rebuilds Tabs and picks the current tab. Routed commands registered
 * in CommandBindings read the target setup, auxiliary or comparison from the command parameter. A
 * thread-pool timer ticks every 200 ms, and each tick moves to the UI dispatcher to update the
 * auto-save countdown and save dirty setups. Closing the main window or ending the session tries
 * to close every setup and records their paths, and Present reopens those paths; Initialize and
 * Present each act only once.
 */
using Qualefen.UI;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.FileHandling;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Backup;
using DordaVio.Toolset.Setups.Favorite;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.Shell.Setup.Comparison;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;
using DordaVio.Toolset.Shell.Setup.Tags;
using DordaVio.Toolset.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Xceed.Wpf.AvalonDock.Layout;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;
namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Owns one SetupRepositoryViewModel, built in the constructor and disposed in Dispose. It
    /// passes itself to that repository and to every setup and comparison view model it creates, so
    /// they can call back into it.
    /// </summary>
    public class SetupSectionViewModel : DisposableNotifyPropertyChangedBase, ISetupSectionViewModel
    {
        /// <summary>
        /// Stored and returned only; setting it raises no change notification.
        /// </summary>
        private bool m_isSelected;
        /// <summary>
        /// Makes Initialize act on the first call only.
        /// </summary>
        private bool m_initialized;
        /// <summary>
        /// Makes Present act on the first call only, so the last-used setups are queued for
        /// reopening once.
        /// </summary>
        private bool m_presented;
        /// <summary>
        /// Exists only while AutoSaveAtFixedIntervals is on. ConfigureAutoSaveTimer disposes and
        /// recreates it whenever either auto-save option changes.
        /// </summary>
        private System.Threading.Timer m_autoSaveTimer;
        /// <summary>
        /// Backing value for TimeUntilSave: the configured interval minus the time since
        /// m_timerStart, recomputed on each tick.
        /// </summary>
        private TimeSpan m_timeUntilSave;
        /// <summary>
        /// Wall-clock moment the current countdown began. It is reset when the timer is configured
        /// and after each auto-save pass.
        /// </summary>
        private DateTime m_timerStart;
        /// <summary>
        /// Longest setup name Save As accepts, chosen so the path built by GetFullPathFromSetupName
        /// stays within 260 characters. The extra 1 is the separator between directory and name.
        /// For example, a 40-character setups directory and a 5-character extension give 260 - 5 -
        /// 41 = 214.
        /// </summary>
        static int s_maxSetupFileNameLength = 260 - MetadataPackage.FileExtensionWithPeriod.Length -
                                              (ApplicationDetails.GetSubStore("Setups").Length + 1);

        #region Construction and destruction

        /// <summary>
        /// Stores the services, subscribes to option and window events, creates the collections and
        /// command bindings, then builds the repository view model that shares most of these
        /// services. It finishes by showing the tabs and setting up the timer.
        /// </summary>
        public SetupSectionViewModel
        (
            MetadataCache metadataCache,
            IDeviceNameCache nameCache,
            ICommsManager commsManager,
            ICurrentApplicationWrapper currentApplicationWrapper,
            IStyledMessageBoxHelper messageBoxHelper,
            IAutoSetupBackupFactory setupBackup,
            ISetupRestore setupRestore,
            IDiagnosticOptions diagnosticOptions,
            IDismissedSetupUpdatesCache dismissedUpdates,
            ISetupOptions setupOptions,
            ITagsDialogDisplayer tagsDialogDisplayer,
            IFavoriteSetups favoriteSetups,
            ISetupsColumnOptionsDisplayer columnOptionsDisplayer,
            IManageSetupVersionsDisplayer manageSetupVersionsDisplayer,
            ISetupVersionControl setupVersionControl,
            IFileDialogDisplayer fileDialogDisplayer,
            ISetupComparisonDialogDisplayer setupComparisonDialogDisplayer,
            IChangelogDialogDisplayer changelogDialogDisplayer,
            ITagColorCache tagColorCache)
        {
            // The dependencies are checked before any event subscription is made, so a failing
            // argument leaves no handlers attached to the shared option or window objects.
            if (metadataCache == null)
                throw new ArgumentNullException("metadataCache");

            if (nameCache == null)
                throw new ArgumentNullException("nameCache");

            if (commsManager == null)
                throw new ArgumentNullException("commsManager");

            if (currentApplicationWrapper == null)
                throw new ArgumentNullException("currentApplicationWrapper");

            if (messageBoxHelper == null)
                throw new ArgumentNullException("messageBoxHelper");

            if (setupBackup == null)
                throw new ArgumentNullException("setupBackup");

            if (setupRestore == null)
                throw new ArgumentNullException("setupRestore");

            if (diagnosticOptions == null)
                throw new ArgumentNullException("diagnosticOptions");

            if (dismissedUpdates == null)
                throw new ArgumentNullException("dismissedUpdates");

            if (setupOptions == null)
                throw new ArgumentNullException("setupOptions");

            if (tagsDialogDisplayer == null)
                throw new ArgumentNullException("tagsDialogDisplayer");

            if (favoriteSetups == null)
                throw new ArgumentNullException("favoriteSetups");

            if (columnOptionsDisplayer == null)
                throw new ArgumentNullException("columnOptionsDisplayer");

            if (setupVersionControl == null)
                throw new ArgumentNullException("setupVersionControl");

            if (fileDialogDisplayer == null)
                throw new ArgumentNullException("fileDialogDisplayer");

            if (setupComparisonDialogDisplayer == null)
                throw new ArgumentNullException(nameof(setupComparisonDialogDisplayer));

            if (changelogDialogDisplayer == null)
                throw new ArgumentNullException(nameof(changelogDialogDisplayer));

            if (tagColorCache == null)
                throw new ArgumentNullException(nameof(tagColorCache));

            m_metadataCache = metadataCache;
            m_deviceNameCache = nameCache;
            m_commsManager = commsManager;
            m_currentApplicationWrapper = currentApplicationWrapper;
            m_messageBoxHelper = messageBoxHelper;

            // A single comparer is shared by the repository tab and by every comparison tab opened
            // through this class.
            m_setupComparer = new SetupComparer(m_messageBoxHelper, m_currentApplicationWrapper);
            m_setupBackup = setupBackup;
            m_setupRestore = setupRestore;
            m_setupOptions = setupOptions;
            m_setupVersionControl = setupVersionControl;
            m_setupComparisonDialogDisplayer = setupComparisonDialogDisplayer;
            m_diagnosticOptions = diagnosticOptions;
            m_changelogDialogDisplayer = changelogDialogDisplayer;


            // These option subscriptions are removed in Dispose, which then nulls the option
            // fields.
            m_diagnosticOptions.ShowDebugChannelsChanged += m_diagnosticOptions_ShowDebugChannelsChanged;

            m_setupOptions.AutoSaveAtFixedIntervalsChanged += m_setupOptions_AutoSaveAtFixedIntervalsChanged;
            m_setupOptions.AutoSaveIntervalChanged += m_setupOptions_AutoSaveIntervalChanged;

            // The CollectionChanged handlers reach m_tabsCollectionView. That view is assigned a
            // few lines below, before any item can be added, so they do not run against a null
            // view.
            OpenSetups = new ObservableCollection<OuterSetupViewModel>();
            OpenSetups.CollectionChanged += OpenSetups_CollectionChanged;

            OpenSetupComparisons = new ObservableCollection<ISetupComparisonViewModel>();
            OpenSetupComparisons.CollectionChanged += OpenSetupComparisons_CollectionChanged;

            // Tabs is the list the tab control binds to. Its default collection view tracks the
            // selected tab through CurrentItem, and this class reads and moves that selection
            // everywhere.
            Tabs = new ObservableCollection<object>();
            m_tabsCollectionView = CollectionViewSource.GetDefaultView(Tabs);

            // If the user refuses to close a setup, the window close or Windows session end is
            // cancelled through these handlers.
            m_currentApplicationWrapper.MainWindow.Closing += MainWindow_Closing;
            m_currentApplicationWrapper.SessionEnding += CurrentApplication_SessionEnding;

            // Each CanExecute handler below sets Handled, so its answer is the one WPF uses for
            // elements under this binding collection.
            CommandBindings = new CommandBindingCollection(new[]
            {
                new CommandBinding(ApplicationCommands.Close, CloseSetupCommand_Executed, CloseSetupCommand_CanExecute),
                new CommandBinding(ApplicationCommands.Save, SaveSetupCommand_Executed, SaveSetupCommand_CanExecute),
                new CommandBinding(ApplicationCommands.SaveAs, SaveAsSetupCommand_Executed, SaveAsSetupCommand_CanExecute),
                new CommandBinding(SendSetupCommand, SendSetupCommand_Executed, SendSetupCommand_CanExecute),
                new CommandBinding(SendSetupUpdatesCommand, SendSetupUpdatesCommand_Executed, SendSetupUpdatesCommand_CanExecute),
                new CommandBinding(RestoreSentValuesCommand, RestoreSentValuesCommand_Executed, RestoreSentValuesCommand_CanExecute),
                new CommandBinding(NavigateBackwardCommand, NavigateBackwardCommand_Executed, NavigateBackwardCommand_CanExecute),
                new CommandBinding(NavigateForwardCommand, NavigateForwardCommand_Executed, NavigateForwardCommand_CanExecute),
                new CommandBinding(UndoCommand, UndoCommand_Executed, UndoCommand_CanExecute),
                new CommandBinding(RedoCommand, RedoCommand_Executed, RedoCommand_CanExecute),
                new CommandBinding(CloseSetupComparisonCommand, CloseSetupComparisonCommand_Executed, CloseSetupComparisonCommand_CanExecute)
            });

            // The repository is built after Tabs and the collections exist, because it receives
            // this instance and may call back into it.
            m_setupRepository = new SetupRepositoryViewModel(this, m_metadataCache, m_deviceNameCache, m_commsManager,
                m_currentApplicationWrapper, m_messageBoxHelper, m_setupComparer, setupBackup, 
                dismissedUpdates, tagsDialogDisplayer, favoriteSetups, columnOptionsDisplayer, manageSetupVersionsDisplayer,
                setupVersionControl, fileDialogDisplayer, m_changelogDialogDisplayer, setupComparisonDialogDisplayer,
                tagColorCache);

            // Re-raised as this class's own AreSetupUpdatesAvailable change notification.
            m_setupRepository.AreSetupUpdatesAvailableChanged += m_setupRepository_AreSetupUpdatesAvailableChanged;

            // No setups are open yet, so Tabs holds only the repository, and that tab becomes
            // current.
            UpdateTabs(m_setupRepository);
            // Starts the countdown straight away if the options already ask for fixed-interval
            // auto-save.
            ConfigureAutoSaveTimer();
        }

        /// <summary>
        /// Teardown order matters. The collection handlers are removed first so clearing OpenSetups
        /// does not rebuild Tabs. Tabs is emptied before the setups are disposed so no tab stays
        /// bound to a disposed view model. The repository and the setups are disposed before the
        /// option and timer subscriptions go.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                // Without this, the Clear further down would raise Reset, and UpdateTabs would put
                // the repository back into Tabs after it is disposed.
                if (OpenSetups != null)
                    OpenSetups.CollectionChanged -= OpenSetups_CollectionChanged;

                if (OpenSetupComparisons != null)
                    OpenSetupComparisons.CollectionChanged -= OpenSetupComparisons_CollectionChanged;

                // We want to keep a list of open setup view models for disposal after clearing the Setups collection,
                // which has a side affect of completely removing the UI
                List<OuterSetupViewModel> openSetupList = OpenSetups.ToList();

                // Remove tabs which is bound to properties on setups
                Tabs.Clear();

                // Nulled after disposal; members such as SetupRepository and
                // AreSetupUpdatesAvailable then no longer have a repository to use.
                if (m_setupRepository != null)
                {
                    m_setupRepository.AreSetupUpdatesAvailableChanged -= m_setupRepository_AreSetupUpdatesAvailableChanged;

                    m_setupRepository.Dispose();
                    m_setupRepository = null;
                }

                // The setups are disposed only after they leave OpenSetups, working from the
                // snapshot taken above.
                OpenSetups.Clear();

                foreach (var setup in openSetupList)
                {
                    // Mirrors SubscribeToSetupViewModel, so a disposed setup no longer calls
                    // RevalidateCommands or the change handlers here.
                    UnsubscribeFromSetupViewModel(setup);
                    setup.Dispose();
                }

                if (m_diagnosticOptions != null)
                {
                    m_diagnosticOptions.ShowDebugChannelsChanged -= m_diagnosticOptions_ShowDebugChannelsChanged;
                    m_diagnosticOptions = null;
                }

                if (m_setupOptions != null)
                {
                    m_setupOptions.AutoSaveAtFixedIntervalsChanged -= m_setupOptions_AutoSaveAtFixedIntervalsChanged;
                    m_setupOptions.AutoSaveIntervalChanged -= m_setupOptions_AutoSaveIntervalChanged;
                    m_setupOptions = null;
                }

                // Stops further ticks; it is nulled so a later ConfigureAutoSaveTimer call would
                // not dispose it twice.
                if (m_autoSaveTimer != null)
                {
                    m_autoSaveTimer.Dispose();
                    m_autoSaveTimer = null;
                }
            }
        }

        #endregion

        #region Properties

        public bool IsSelected
        {
            set { m_isSelected = value; }
            get { return m_isSelected; }
        }

        /// <summary>
        /// Returns false in every case.
        /// </summary>
        public bool IsDebug { get { return false; } }

        /// <summary>
        /// Reads from whichever tab is current. If that is a comparison or the repository, the
        /// result is an empty sequence, not null. ForwardsStack, UndoStack and RedoStack follow the
        /// same pattern.
        /// </summary>
        public IEnumerable<string> BackwardsStack
        {
            get
            {
                OuterSetupViewModel currentSetup = m_tabsCollectionView.CurrentItem as OuterSetupViewModel;
                if (currentSetup == null)
                {
                    return Enumerable.Empty<string>();
                }

                return currentSetup.BackwardNavigationItems;
            }
        }

        public IEnumerable<string> ForwardsStack
        {
            get
            {
                OuterSetupViewModel currentSetup = m_tabsCollectionView.CurrentItem as OuterSetupViewModel;
                if (currentSetup == null)
                {
                    return Enumerable.Empty<string>();
                }

                return currentSetup.ForwardNavigationItems;
            }
        }

        public IEnumerable<string> UndoStack
        {
            get
            {
                OuterSetupViewModel currentSetup = m_tabsCollectionView.CurrentItem as OuterSetupViewModel;
                if (currentSetup == null)
                {
                    return Enumerable.Empty<string>();
                }

                return currentSetup.UndoItems;
            }
        }

        public IEnumerable<string> RedoStack
        {
            get
            {
                OuterSetupViewModel currentSetup = m_tabsCollectionView.CurrentItem as OuterSetupViewModel;
                if (currentSetup == null)
                {
                    return Enumerable.Empty<string>();
                }

                return currentSetup.RedoItems;
            }
        }

        /// <summary>
        /// Set once in the constructor. The host applies these bindings so the routed commands
        /// reach the handlers in this class.
        /// </summary>
        public CommandBindingCollection CommandBindings
        {
            get;
            private set;
        }

        /// <summary>
        /// Raises a change notification only when the value differs. The 200 ms timer writes it on
        /// each tick, so a bound countdown refreshes about five times a second.
        /// </summary>
        public TimeSpan TimeUntilSave
        {
            get
            {
                return m_timeUntilSave;
            }

            set
            {
                if (m_timeUntilSave != value)
                {
                    m_timeUntilSave = value;
                    OnPropertyChanged("TimeUntilSave");
                }
            }
        }

        /// <summary>
        /// True only when fixed-interval auto-save is on and at least one open setup has unsaved
        /// changes. Its change is raised from the dirty-state handler and from the auto-save option
        /// handler.
        /// </summary>
        public bool ShowAutoSaveTimer
        {
            get
            {
                return (m_setupOptions.AutoSaveAtFixedIntervals && OpenSetups.Any(o => o.HasUnsavedChanges));
            }
        }

        #region Setups

        public ObservableCollection<OuterSetupViewModel> OpenSetups
        {
            get;
            private set;
        }

        /// <summary>
        /// Any add, remove or reset of open setups rebuilds Tabs through DetermineSelectedItem.
        /// </summary>
        void OpenSetups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            DetermineSelectedItem(OpenSetups, e);
        }

        #endregion

        #region Setup compares

        /// <summary>
        /// Comparison tabs shown between the setup tabs and the repository tab. Items are removed
        /// by the close-comparison command.
        /// </summary>
        public ObservableCollection<ISetupComparisonViewModel> OpenSetupComparisons
        {
            get;
            private set;
        }

        private void OpenSetupComparisons_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            DetermineSelectedItem(OpenSetupComparisons, e);
        }

        #endregion

        /// <summary>
        /// Picks which tab should be current after a change, then rebuilds Tabs. Add selects the
        /// collection's last item, which is the one just appended. Remove keeps the current item;
        /// if that item was the one removed, it is no longer in the rebuilt Tabs and UpdateTabs
        /// falls back to the repository. Replace, Move and Reset pass null, which also lands on the
        /// repository.
        /// </summary>
        private void DetermineSelectedItem<T>(ObservableCollection<T> collection, NotifyCollectionChangedEventArgs e)
        {
            object selectedItem = null;

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    selectedItem = collection.Last();
                    break;

                case NotifyCollectionChangedAction.Remove:
                    // This is read before Tabs is rebuilt, so it may still be the removed item.
                    // Example: closing the selected setup A leaves CurrentItem pointing at A, A is
                    // missing from the new Tabs, and the repository tab is selected.
                    selectedItem = m_tabsCollectionView.CurrentItem;
                    break;

                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                case NotifyCollectionChangedAction.Reset:
                    break;

                default:
                    // Any action value outside the enum stops here instead of leaving Tabs
                    // unchanged.
                    throw new UnexpectedEnumValueException("Action", (int)e.Action, typeof(NotifyCollectionChangedAction));
            }

            UpdateTabs(selectedItem);
        }

        public ObservableCollection<object> Tabs
        {
            get;
            private set;
        }

        /// <summary>
        /// Rebuilds the whole list in a fixed order: setups, then comparisons, then the repository.
        /// Clearing Tabs also drops the view's current item, so the selection is applied again at
        /// the end.
        /// </summary>
        private void UpdateTabs(object selectedTab)
        {
            // Remove all the existing tabs.
            Tabs.Clear();

            // Add the right tabs.
            foreach (var openSetup in OpenSetups)
            {
                Tabs.Add(openSetup);
            }
            foreach (var openSetupCompare in OpenSetupComparisons)
            {
                Tabs.Add(openSetupCompare);
            }

            Tabs.Add(m_setupRepository);

            // Falls back to the last tab, which is always the repository, when selectedTab is null
            // or is no longer present.
            if (Tabs.Contains(selectedTab))
            {
                m_tabsCollectionView.MoveCurrentTo(selectedTab);
            }
            else
            {
                m_tabsCollectionView.MoveCurrentToLast();
            }
        }

        #region HasSetupTabWarning

        /// <summary>
        /// Lets the tab header show a warning when any open setup is showing the dynamic data set
        /// differences banner. It notifies only when the value flips.
        /// </summary>
        public bool ShowSetupTabWarning
        {
            get
            {
                return m_showSetupTabWarning;
            }
            private set
            {
                if (value != m_showSetupTabWarning)
                {
                    m_showSetupTabWarning = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ShowSetupTabWarning"));
                }
            }
        }

        /// <summary>
        /// Must be paired with UnsubscribeFromSetupViewModel before a setup is removed or disposed,
        /// as CloseSetup and Dispose do. The five capability events share RevalidateCommands so
        /// button states follow the setup.
        /// </summary>
        private void SubscribeToSetupViewModel(OuterSetupViewModel setup)
        {
            setup.HasUnsavedChangesChanged += setup_HasUnsavedChangesChanged;
            setup.ShowDynamicDataSetDifferencesBannerChanged += setup_ShowDynamicDataSetDifferencesBannerChanged;

            setup.CanNavigateBackwardChanged += RevalidateCommands;
            setup.CanNavigateForwardChanged += RevalidateCommands;
            setup.CanUndoChanged += RevalidateCommands;
            setup.CanRedoChanged += RevalidateCommands;
            setup.CanSendChanged += RevalidateCommands;
        }

        /// <summary>
        /// Removes exactly the handlers that SubscribeToSetupViewModel adds.
        /// </summary>
        private void UnsubscribeFromSetupViewModel(OuterSetupViewModel setup)
        {
            setup.HasUnsavedChangesChanged -= setup_HasUnsavedChangesChanged;
            setup.ShowDynamicDataSetDifferencesBannerChanged -= setup_ShowDynamicDataSetDifferencesBannerChanged;

            setup.CanNavigateBackwardChanged -= RevalidateCommands;
            setup.CanNavigateForwardChanged -= RevalidateCommands;
            setup.CanUndoChanged -= RevalidateCommands;
            setup.CanRedoChanged -= RevalidateCommands;
            setup.CanSendChanged -= RevalidateCommands;
        }

        /// <summary>
        /// Refreshes command states first. When the setup becomes dirty, it marks every comparison
        /// tab whose source or target path equals the setup's path, using ordinal comparison.
        /// Becoming clean unmarks nothing. It then re-raises ShowAutoSaveTimer, which depends on
        /// dirty setups.
        /// </summary>
        void setup_HasUnsavedChangesChanged(object sender, EventArgs e)
        {
            RevalidateCommands(sender, e);

            // The cast assumes the sender is a setup; every subscription to this handler is made
            // in SubscribeToSetupViewModel.
            var setup = (IOuterSetupViewModel)sender;

            if (setup.HasUnsavedChanges)
            {
                var setupComparisonTabs = OpenSetupComparisons.Where(c => c.SourceProperties.FilePath.Equals(setup.FilePath) ||
                                                                          c.TargetProperties.FilePath.Equals(setup.FilePath));

                foreach (var setupComparisonTab in setupComparisonTabs)
                {
                    setupComparisonTab.MarkDirty();
                }
            }

            OnPropertyChanged("ShowAutoSaveTimer");
        }

        void setup_ShowDynamicDataSetDifferencesBannerChanged(object sender, EventArgs e)
        {
            UpdateShowSetupTabWarning();
        }

        /// <summary>
        /// Recomputed over all open setups, not just the sender, so closing the only flagged setup
        /// clears the warning.
        /// </summary>
        private void UpdateShowSetupTabWarning()
        {
            ShowSetupTabWarning = OpenSetups.Any(s => s.ShowDynamicDataSetDifferencesBanner);
        }

        #endregion

        #endregion

        #region Command CanExecute methods

        /// <summary>
        /// Asks WPF to re-query CanExecute for every routed command. There is no per-command
        /// invalidation.
        /// </summary>
        private void RevalidateCommands(object sender, EventArgs e)
        {
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Called in CloseSetup before the collections are touched, so closing after disposal
        /// throws ObjectDisposedException instead of failing on cleared state.
        /// </summary>
        private void ThrowIfCacheDisposed()
        {
            #region Contract
            // If the object is disposed, it cannot throw a meaningful error about invalid request parameters.
            if (IsDisposed)
            {
                throw new ObjectDisposedException(typeof(SetupSectionViewModel).FullName);
            }
            #endregion
        }

        #region Event handlers

        /// <summary>
        /// Setting Cancel keeps the window open when the user cancels a save prompt or a save on
        /// close fails.
        /// </summary>
        void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!AttemptToCloseAllSetups())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Same check as window closing, but for Windows logoff or shutdown.
        /// </summary>
        void CurrentApplication_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            if (!AttemptToCloseAllSetups())
            {
                e.Cancel = true;
            }
        }

        #endregion


        /// <summary>
        /// Returns false as soon as one setup refuses to close. Setups closed before that point
        /// stay closed. Example: with setups A, B and C open, if the user cancels on B, A is
        /// closed, B and C stay open, and the result is false.
        /// </summary>
        internal bool AttemptToCloseAllSetups()
        {
            bool result = true;

            // A snapshot array is needed because CloseSetup removes items from OpenSetups during
            // the loop.
            OuterSetupViewModel[] setups = new OuterSetupViewModel[OpenSetups.Count];
            OpenSetups.CopyTo(setups, 0);

            // Remember the setups that are loaded.
            StringCollection setupPaths = new StringCollection();
            // Every path is recorded before any close attempt, including setups that later refuse
            // to close, so OpenLastUsedSetups can reopen them on the next Present.
            setupPaths.AddRange(setups.Select(x => x.FilePath).ToArray());
            Settings.Default.LastOpenedSetups = setupPaths;

            // Try to close all setups, at some point CloseSetup will return false
            // and indicate that we shouldn't close the application.
            foreach (var setup in setups)
            {
                result = CloseSetup(setup);
                if (!result)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Re-enables the Refresh action on every open comparison. The cast assumes each tab is a
        /// SetupComparisonViewModel; any other ISetupComparisonViewModel in the collection would
        /// throw InvalidCastException.
        /// </summary>
        void m_diagnosticOptions_ShowDebugChannelsChanged(object sender, EventArgs e)
        {
            foreach (ISetupComparisonViewModel setupComparatorTab in OpenSetupComparisons)
            {
                ((SetupComparisonViewModel)setupComparatorTab).Refresh.IsExecuteDisabled = false;
            }
        }


        /// <summary>
        /// Computed on first use and cached in a static field. While the lookup returns null or
        /// empty, it is repeated on each read.
        /// </summary>
        public static string SetupsDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(s_setupsDirectory))
                    s_setupsDirectory = ApplicationDetails.GetSubStore("Setups");
                return s_setupsDirectory;
            }
        }

        #region Setup compare methods

        /// <summary>
        /// Opens the comparison as a two-setup comparison, with isSingleSetup false.
        /// </summary>
        public void OpenSetupComparison(ISetupComparisonProperties sourceProperties, ISetupComparisonProperties targetProperties)
        {
            OpenSetupComparison(sourceProperties, targetProperties, false);
        }

        /// <summary>
        /// Reuses a tab whose source and target paths both match, using culture-sensitive,
        /// case-sensitive comparison. Order matters: comparing A with B and comparing B with A give
        /// two separate tabs. A new tab is selected by the Add branch of DetermineSelectedItem; an
        /// existing one is selected directly.
        /// </summary>
        public void OpenSetupComparison(ISetupComparisonProperties sourceProperties, ISetupComparisonProperties targetProperties,
            bool isSingleSetup)
        {
            if (sourceProperties == null)
            {
                throw new ArgumentNullException("sourceProperties");
            }

            if (targetProperties == null)
            {
                throw new ArgumentNullException("targetProperties");
            }

            var existingTabWithSameFiles = OpenSetupComparisons.FirstOrDefault(c =>
                c.SourceProperties.FilePath.Equals(sourceProperties.FilePath, StringComparison.CurrentCulture) &&
                c.TargetProperties.FilePath.Equals(targetProperties.FilePath, StringComparison.CurrentCulture));

            if (existingTabWithSameFiles == null)
            {
                var setupComparisonViewModel = new SetupComparisonViewModel(this, m_setupVersionControl,
                    m_setupComparisonDialogDisplayer, m_setupComparer,
                    sourceProperties,
                    targetProperties, ObjectPairViewModelFactory.Instance, m_changelogDialogDisplayer,
                    m_messageBoxHelper, m_currentApplicationWrapper, isSingleSetup);

                OpenSetupComparisons.Add(setupComparisonViewModel);
            }
            else
            {
                m_tabsCollectionView.MoveCurrentTo(existingTabWithSameFiles);
            }
        }

        /// <summary>
        /// Builds a comparison view model without adding it to OpenSetupComparisons, so no tab is
        /// created and the caller holds the instance. The post-merge properties are passed in the
        /// source position and the pre-merge properties in the target position.
        /// </summary>
        public ISetupComparisonViewModel GenerateMergeReportComparison(SetupComparisonProperties preMergeProperties,
            SetupComparisonProperties postMergeProperties)
        {
            if (preMergeProperties == null)
            {
                throw new ArgumentNullException(nameof(preMergeProperties));
            }

            if (postMergeProperties == null)
            {
                throw new ArgumentNullException(nameof(postMergeProperties));
            }

            return new SetupComparisonViewModel(this, m_setupVersionControl, m_setupComparisonDialogDisplayer, m_setupComparer,
                postMergeProperties, preMergeProperties, ObjectPairViewModelFactory.Instance, m_changelogDialogDisplayer,
                m_messageBoxHelper, m_currentApplicationWrapper);
        }

        #endregion

        #region ISetupSectionViewModel implementations

        /// <summary>
        /// Empty strings are rejected with ArgumentNullException, as null is. The read-only flag
        /// comes from the repository entry for the path; a path not in the repository opens
        /// editable. If the setup is already open, OpenSetup returns that instance and the flag is
        /// not applied. Nothing happens when OpenSetup returns null.
        /// </summary>
        public void NavigateTo(string uri, string setupFilePath)
        {
            if (string.IsNullOrEmpty(uri))
                throw new ArgumentNullException("uri");

            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException("setupFilePath");

            // SingleOrDefault throws InvalidOperationException if two repository entries share the
            // same path.
            var repositorySetup = m_setupRepository.SetupsInRepository.SingleOrDefault(x=>x.FilePath == setupFilePath);

            bool isReadOnly = repositorySetup?.IsReadOnly ?? false;

            IOuterSetupViewModel setupVM = OpenSetup(setupFilePath, addTab: true, isReadOnly: isReadOnly);

            if (setupVM != null)
            {
                setupVM.NavigateTo(uri);
                m_tabsCollectionView.MoveCurrentTo(setupVM);
            }
        }

        /// <summary>
        /// Same lookup and open as the overload above, but only selects the setup's tab without
        /// moving to a page inside it.
        /// </summary>
        public void NavigateTo(string setupFilePath)
        {
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException("setupFilePath");

            var repositorySetup = m_setupRepository.SetupsInRepository.SingleOrDefault(x=>x.FilePath == setupFilePath);

            bool isReadOnly = repositorySetup?.IsReadOnly ?? false;

            IOuterSetupViewModel setupVM = OpenSetup(setupFilePath, addTab: true, isReadOnly: isReadOnly);

            if (setupVM != null)
            {
                m_tabsCollectionView.MoveCurrentTo(setupVM);
            }
        }

        public ISetupRepositoryViewModel SetupRepository
        {
            get
            {
                return m_setupRepository;
            }
        }

        public bool AreSetupUpdatesAvailable
        {
            get
            {
                return m_setupRepository.AreSetupUpdatesAvailable;
            }
        }

        /// <summary>
        /// Initialises the repository on the first call only; later calls do nothing.
        /// </summary>
        public void Initialize()
        {
            if (!m_initialized)
            {
                m_setupRepository.Initialize();
                m_initialized = true;
            }
        }

        /// <summary>
        /// On its first call, presents the repository and queues the reopening of last-used setups.
        /// </summary>
        public void Present()
        {
            if (!m_presented)
            {
                m_setupRepository.Present();

                // Note that this opening of setups can be very slow, so we use the
                // application idle priority so we can finish loading the rest of the UI first.
                m_currentApplicationWrapper.MainWindow.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(OpenLastUsedSetups));

                m_presented = true;
            }
        }

        #endregion

        /// <summary>
        /// Always adds a tab and uses neither the send nor the comparison flag. The cast holds
        /// because the general overload only returns OuterSetupViewModel instances or null.
        /// </summary>
        internal OuterSetupViewModel OpenSetup(string filePath, bool isReadOnly)
        {
            return (OuterSetupViewModel)OpenSetup(filePath, true, isReadOnly, false, false);
        }

        public IOuterSetupViewModel OpenSetup(string filePath, bool addTab, bool isReadOnly)
        {
            return OpenSetup(filePath, addTab, isReadOnly, false, false);
        }

        public IOuterSetupViewModel OpenSetup(string filePath, bool addTab, bool isReadOnly, bool openingDuringSetupComparison)
        {
            return OpenSetup(filePath, addTab, isReadOnly, false, openingDuringSetupComparison);
        }

        /// <summary>
        /// Returns null when the file does not exist, when loading is refused or when a handled
        /// file error occurs. If a setup with the same path is already open, it is returned as is:
        /// the flags are ignored and no backup check is made. The wait cursor covers the whole
        /// call.
        /// </summary>
        public IOuterSetupViewModel OpenSetup(string filePath, bool addTab, bool isReadOnly, bool openingDuringSend, bool openingDuringSetupComparison)
        {
            OuterSetupViewModel result = null;

            using (new OverrideCursor(Cursors.Wait))
            {
                if (File.Exists(filePath))
                {
                    result = OpenSetups.FirstOrDefault(s => s.FilePath == filePath);
                    if (result == null)
                    {
                        // If this setup has a backup, it is likely corrupt, so switch to loading the backup version instead.
                        string restoredSetupFilePath;
                        // When a restore succeeds, the restored file is opened instead of the
                        // requested path. If a backup exists but the user restores nothing, the
                        // original path is opened.
                        if (TryRestoreSetup(filePath, out restoredSetupFilePath))
                        {
                            filePath = restoredSetupFilePath;
                        }

                        // With a debugger attached, exceptions are left to propagate so the
                        // debugger breaks at their source. Otherwise, IO, access, format and
                        // reflection-wrapped errors are logged and shown, and null is returned.
                        // Other exception types propagate in both cases.
                        if (!Debugger.IsAttached)
                        {
                            try
                            {
                                result = DoOpenSetup(filePath, addTab, isReadOnly, openingDuringSend, openingDuringSetupComparison);
                            }
                            catch (IOException ex)
                            {
                                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_OpeningASetup);
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_OpeningASetup);
                            }
                            catch (FileFormatException ex)
                            {
                                FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_OpeningASetup);
                            }
                            catch (TargetInvocationException ex)
                            {
                                // A reflection-invoked failure is reported by its inner exception
                                // when there is one, since the wrapper's own message adds little.
                                if (ex.InnerException != null)
                                {
                                    FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex.InnerException,
                                        SetupResources.ErrorWhen_OpeningASetup);
                                }
                                else
                                {
                                    FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_OpeningASetup);
                                }
                            }
                        }
                        else
                        {
                            result = DoOpenSetup(filePath, addTab, isReadOnly, openingDuringSend, openingDuringSetupComparison);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Loads metadata, checks the file's read-only attribute and any known metadata
        /// incompatibility, then constructs the setup view model. With addTab false, the view model
        /// is returned but is neither put in OpenSetups nor subscribed to.
        /// </summary>
        private OuterSetupViewModel DoOpenSetup(string filePath, bool addTab, bool isReadOnly, bool openingDuringSend, bool openingDuringSetupComparison)
        {
            var result = default(OuterSetupViewModel);

            // Caches the file's metadata before the checks below, which use its key.
            var metadataKey = m_metadataCache.EnsureMetadataIsCached(filePath);

            // Only allow the change to Read-Only for stricter versioning.
            if (new FileInfo(filePath).IsReadOnly)
            {
                // An arrow cursor replaces the wait cursor set by OpenSetup while the message box
                // is up.
                using (new OverrideCursor(Cursors.Arrow))
                {
                    MessageBox.Show
                    (
                        Application.Current.MainWindow,
                        SetupResources.SetupRepositoryViewModel_SetupReadOnly,
                        ApplicationDetails.FullApplicationTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }

                return null;
            }

            bool loadAllowed = true;
            // With automatic metadata update on, the setup is loaded against the newest cached key
            // related to its own key; otherwise against the key the file names.
            var selectionForLoading = m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadata
                ? m_metadataCache.GetLatestMetadataKey(metadataKey)
                : metadataKey;

            MetadataIncompatibility reason;
            // A known incompatibility either blocks loading with a stop message or asks Yes/No,
            // where only Yes continues.
            if (MetadataIncompatibilities.TryGetValue(selectionForLoading, out reason))
            {
                using (new OverrideCursor(Cursors.Arrow))
                {
                    if (reason.PreventsLoading)
                    {
                        loadAllowed = false;
                        MessageBox.Show
                        (
                            Application.Current.MainWindow,
                            reason.GetErrorMessage(selectionForLoading.AssemblyVersion),
                            ApplicationDetails.FullApplicationTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Stop
                        );
                    }
                    else
                    {
                        loadAllowed = MessageBox.Show
                        (
                            Application.Current.MainWindow,
                            reason.GetWarningMessage(selectionForLoading.AssemblyVersion),
                            ApplicationDetails.FullApplicationTitle,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning
                        ) == MessageBoxResult.Yes;
                    }
                }
            }

            if (loadAllowed)
            {
                Log.Add(Severity.Verbose, s_logSource, "Opening setup: " + filePath);
                result = new OuterSetupViewModel(m_metadataCache, selectionForLoading, filePath, isReadOnly, openingDuringSend, openingDuringSetupComparison, m_diagnosticOptions, m_setupOptions, this);
                Log.Add(Severity.Verbose, s_logSource, "Opened setup: " + filePath);

                // Subscription follows the Add, so the new setup is already the selected tab when
                // its events start being handled.
                if (addTab)
                {
                    OpenSetups.Add(result);
                    SubscribeToSetupViewModel(result);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true only when a backup exists and the restore dialog produced a non-empty path.
        /// Finding a backup marks the original as corrupt in the repository even if the user then
        /// declines to restore.
        /// </summary>
        private bool TryRestoreSetup(string filePath, out string restoredSetupFilePath)
        {
            restoredSetupFilePath = null;
            string backupFilePath;
            if (m_setupRestore.TryFindBackup(filePath, out backupFilePath))
            {
                m_setupRepository.MarkSetupAsCorrupt(filePath);

                using (new OverrideCursor(Cursors.Arrow))
                {
                    var restore = new SetupRestoreViewModel(m_setupRestore, filePath, backupFilePath, m_setupRepository,
                        m_messageBoxHelper, m_currentApplicationWrapper);
                    using (var restoreDialog = new SetupRestoreDialog(restore))
                    {
                        restoreDialog.Owner = m_currentApplicationWrapper.MainWindow;
                        restoreDialog.ShowDialog();
                    }

                    if (!string.IsNullOrEmpty(restore.RestoredSetupFilePath))
                    {
                        restoredSetupFilePath = restore.RestoredSetupFilePath;
                        // Makes the repository list show, and select, the restored file.
                        m_setupRepository.AddOrSelectViewModelAsNecessary(restoredSetupFilePath, true);
                    }
                }
            }

            return !string.IsNullOrEmpty(restoredSetupFilePath);
        }

        /// <summary>
        /// Runs only when the reopen option is on and at least one path is stored. Each path is
        /// queued as its own Background dispatcher item, so the UI can respond between setups. A
        /// path opens only if it is still in the repository and exists on disk.
        /// </summary>
        private void OpenLastUsedSetups()
        {
            if (m_setupOptions.ReopenSetups &&
                (Settings.Default.LastOpenedSetups?.Count > 0))
            {
                string[] setupArray = Settings.Default.LastOpenedSetups.Cast<string>().ToArray();
                for (int index = 0; index < setupArray.Length; index++)
                {
                    // Declared inside the loop body, so each queued lambda captures its own path
                    // and not the last one.
                    var setup = setupArray[index];
                    (m_currentApplicationWrapper.MainWindow.Dispatcher).BeginInvoke(new Action(() =>
                    {
                        SetupInRepositoryViewModel svm = m_setupRepository.SetupsInRepository.FirstOrDefault(x => x.FilePath == setup);
                        if ((svm != null) && File.Exists(setup))
                        {
                            // Reopens with the repository entry's read-only flag.
                            OpenSetup(setup, svm.IsReadOnly);
                        }
                    }), DispatcherPriority.Background);
                }

                // The list is cleared right after queuing, before the queued opens run. It is
                // written again by the next AttemptToCloseAllSetups.
                Settings.Default.LastOpenedSetups = null;
            }
        }

        #region Event handlers

        /// <summary>
        /// Uses a cached event-args instance, since the property name never changes.
        /// </summary>
        void m_setupRepository_AreSetupUpdatesAvailableChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_areSetupUpdatesAvailablePropertyChangedEventArgs);
        }

        #endregion

        #region Setup commands

        #region Close setup command

        /// <summary>
        /// Enabled for any setup view model passed as the parameter, dirty or not; the save prompt
        /// happens during CloseSetup.
        /// </summary>
        private void CloseSetupCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            OuterSetupViewModel viewModel = e.Parameter as OuterSetupViewModel;
            e.CanExecute = (viewModel != null);
            e.Handled = true;
        }

        /// <summary>
        /// The result of CloseSetup is discarded here; a cancelled prompt leaves the setup open.
        /// </summary>
        private void CloseSetupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CloseSetup((OuterSetupViewModel)e.Parameter);
        }

        #endregion

        // Returns a boolean indicating whether the app can close or continue to open the next setup.
        internal bool CloseSetup(OuterSetupViewModel setupPackageVM)
        {
            bool result = false;

            // Only ask to save when the setup has unsaved changes
            if (setupPackageVM.HasUnsavedChanges)
            {
                MessageBoxResult saveResult = Xceed.Wpf.Toolkit.MessageBox.Show
                (Application.Current.MainWindow,
                    string.Format(CultureInfo.CurrentCulture, SetupResources.SaveChangesQueryMessage, Path.GetFileNameWithoutExtension(setupPackageVM.FilePath)),
                    setupPackageVM.Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                switch (saveResult)
                {
                    case MessageBoxResult.Yes:
                        try
                        {
                            // A read-only setup cannot be saved in place, so the result follows
                            // the Save As dialog; cancelling it returns false and keeps the setup
                            // open.
                            if (setupPackageVM.IsReadOnly)
                            {
                                result = SaveAs(setupPackageVM);
                            }
                            else
                            {
                                // Calls Save directly. Any handled save error leaves result false,
                                // so the setup is not closed and the edits remain.
                                setupPackageVM.Save();
                                result = true;
                            }
                        }
                        catch (IOException ex)
                        {
                            FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_SavingASetupOnClose, SetupResources.ConsiderSaveAsOrExportingFromNodes);
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_SavingASetupOnClose, SetupResources.ConsiderSaveAsOrExportingFromNodes);
                        }
                        catch (FileFormatException ex)
                        {
                            FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_SavingASetupOnClose, SetupResources.ConsiderSaveAsOrExportingFromNodes);
                        }

                        break;

                    case MessageBoxResult.No:
                        result = true;
                        break;

                    case MessageBoxResult.Cancel:
                        result = false;
                        break;

                    case MessageBoxResult.None:
                        result = false;
                        break;

                    default:
                        // An unknown message box result throws instead of silently keeping or
                        // closing the setup.
                        throw new UnexpectedEnumValueException("result", (int)saveResult, typeof(MessageBoxResult));
                }
            }
            else
            {
                result = true;
            }

            if (result)
            {
                ThrowIfCacheDisposed();

                // Unsubscribing before Remove and Dispose stops the disposed setup from calling
                // back into command revalidation.
                UnsubscribeFromSetupViewModel(setupPackageVM);

                // Remove raises CollectionChanged, which rebuilds Tabs and keeps the current tab,
                // or falls back to the repository if this setup was selected.
                OpenSetups.Remove(setupPackageVM);
                setupPackageVM.Dispose();
                // Recomputed after removal so the closed setup's banner no longer counts.
                UpdateShowSetupTabWarning();
            }

            return result;
        }

        #region Save command

        private void SaveSetupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SaveSetup((IOuterSetupViewModel)e.Parameter);
        }

        /// <summary>
        /// Wraps the save in a backup object built for the setup's path. MarkSaveSucceeded is
        /// reached only when Save does not throw. Every exception type is caught, logged and shown,
        /// and false is returned; the backup object is disposed either way.
        /// </summary>
        internal bool SaveSetup(IOuterSetupViewModel setupVM)
        {
            bool result;

            using (var setupBackup = m_setupBackup.Create(setupVM.FilePath))
            {
                try
                {
                    setupVM.Save();
                    setupBackup.MarkSaveSucceeded();
                    result = true;
                }
                catch (Exception ex)
                {
                    LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_SavingASetup, SetupResources.ConsiderSaveAsOrExportingFromNodes);

                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// The parameter must be a concrete OuterSetupViewModel; any other type disables Save.
        /// </summary>
        private void SaveSetupCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            OuterSetupViewModel setupVM = e.Parameter as OuterSetupViewModel;
            e.CanExecute = CanSaveSetup(setupVM);
            e.Handled = true;
        }

        /// <summary>
        /// Shared by the Save command and auto-save, so read-only or unchanged setups are never
        /// saved by either.
        /// </summary>
        private bool CanSaveSetup(IOuterSetupViewModel setupVM)
        {
            return ((setupVM != null) && setupVM.HasUnsavedChanges && !setupVM.IsReadOnly);
        }


        /// <summary>
        /// Forwards to FileExceptionReporting with the extra hint text.
        /// </summary>
        private void LogExceptionAndShowMessage(string source, Exception ex, string when, string additionalInfo)
        {
            FileExceptionReporting.LogExceptionAndShowMessage(source, ex, when, additionalInfo);
        }

        #endregion

        #region Auto save

        private void m_setupOptions_AutoSaveIntervalChanged(object sender, EventArgs e)
        {
            ConfigureAutoSaveTimer();
        }

        /// <summary>
        /// Also re-raises ShowAutoSaveTimer, because that property depends on this option.
        /// </summary>
        private void m_setupOptions_AutoSaveAtFixedIntervalsChanged(object sender, EventArgs e)
        {
            ConfigureAutoSaveTimer();
            OnPropertyChanged("ShowAutoSaveTimer");
        }

        /// <summary>
        /// Disposes any existing timer and resets the countdown to the full interval. If
        /// fixed-interval saving is on, it creates a new timer that fires at once and then every
        /// 200 ms, passing the UI dispatcher as its state. With saving off, TimeUntilSave still
        /// shows the interval but no timer runs.
        /// </summary>
        private void ConfigureAutoSaveTimer()
        {
            // Destroy an existing timer (if it exists)
            if (m_autoSaveTimer != null)
            {
                Log.Add(Severity.Debug, s_logSource, "Clearing existing auto-save timer");

                m_autoSaveTimer.Dispose();
                m_autoSaveTimer = null;
            }

            TimeUntilSave = m_setupOptions.AutoSaveInterval;

            if (m_setupOptions.AutoSaveAtFixedIntervals)
            {
                Log.Add(Severity.Debug, s_logSource, string.Format("Configuring auto-save timer, interval: {0}s", TimeUntilSave.TotalSeconds));

                // Zero due time makes the first tick refresh TimeUntilSave at once instead of
                // after 200 ms.
                m_autoSaveTimer = new System.Threading.Timer(m_autoSaveTimer_Elapsed, m_currentApplicationWrapper.MainWindow.Dispatcher, TimeSpan.Zero, TimeSpan.FromMilliseconds(200d));
                m_timerStart = DateTime.Now;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so all countdown and save work is posted to the UI
        /// dispatcher at Background priority. Example: with a 5-minute interval, a tick at 4 min
        /// 59.9 s shows 0.1 s. The first tick at or after 5 min gives zero or less, saves every
        /// setup that CanSaveSetup allows, and restarts the countdown.
        /// </summary>
        private void m_autoSaveTimer_Elapsed(object state)
        {
            Dispatcher dispatcher = (Dispatcher)state;
            dispatcher.BeginInvoke(new Action(() =>
            {
                TimeUntilSave = m_setupOptions.AutoSaveInterval - (DateTime.Now - m_timerStart);
                if (TimeUntilSave <= TimeSpan.Zero)
                {
                    Log.Add(Severity.Debug, s_logSource, "Auto-saving any open setups");

                    foreach (var setup in OpenSetups)
                    {
                        if (CanSaveSetup(setup))
                        {
                            SaveSetup(setup);
                        }
                    }
                    // Saving clears dirty flags, so Save buttons must re-query CanExecute.
                    CommandManager.InvalidateRequerySuggested();

                    // The countdown restarts after each pass, whether or not any setup was saved.
                    m_timerStart = DateTime.Now;
                }
            }), DispatcherPriority.Background);
        }
        #endregion

        #region Save-as command

        private void SaveAsSetupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // A direct cast: CanExecute only enables this for OuterSetupViewModel parameters.
            OuterSetupViewModel setupVM = (OuterSetupViewModel)e.Parameter;
            SaveAs(setupVM);
        }

        /// <summary>
        /// Returns true only when a new file was written. The dialog validates the name against
        /// existing files and s_maxSetupFileNameLength. If the target exists by the time of the
        /// check, nothing happens and false is returned.
        /// </summary>
        private bool SaveAs(OuterSetupViewModel setupVM)
        {
            string currentFilePath = setupVM.FilePath;

            string newFileName;
            bool includeVersionHistory;
            bool success = false;
            bool doChangeVersionHistory = true;
            bool validFileName = SaveAsWindow.SaveAs(Path.GetFileNameWithoutExtension(currentFilePath), setupVM.HasVersionHistory, out newFileName, out includeVersionHistory, IsNameInUse,
                s_maxSetupFileNameLength);

            if (validFileName)
            {
                string newFilePath = GetFullPathFromSetupName(newFileName);

                if (!File.Exists(newFilePath))
                {
                    try
                    {
                        // A name can match version history left by a deleted setup. Yes deletes
                        // that history before saving; No or Cancel aborts with no file written.
                        if (m_setupVersionControl.AnyVersionHistory(newFileName))
                        {
                            // Means that file name entered matches a deleted file's version history.
                            var messageResult = m_messageBoxHelper.Show(m_currentApplicationWrapper.MainWindow,
                                string.Format(CultureInfo.CurrentCulture, SetupResources.VersionControl_ConfirmOverwiteVersionHistoryMessage, newFileName),
                                SetupResources.VersionControl_ConfirmOverwiteVersionHistoryCaption,
                                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                            if (messageResult == MessageBoxResult.Yes)
                            {
                                m_setupVersionControl.TryDeleteVersionHistory(newFilePath);
                            }
                            else
                            {
                                doChangeVersionHistory = false;
                            }
                        }

                        if (doChangeVersionHistory)
                        {
                            // Writes the new file, optionally carrying over history, then makes
                            // the repository list and select it and refresh its open markers.
                            setupVM.SaveAs(newFilePath, includeVersionHistory);

                            m_setupRepository.AddOrSelectViewModelAsNecessary(newFilePath, true);
                            m_setupRepository.RefreshWhichSetupsAreOpen();
                        }
                        // True here only when the write went ahead; an abort leaves success false.
                        success = doChangeVersionHistory;
                    }
                    catch (IOException ex)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_SavingASetupAs, SetupResources.ConsiderSaveAsOrExportingFromNodes);                       
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_SavingASetupAs, SetupResources.ConsiderSaveAsOrExportingFromNodes);
                    }
                    catch (FileFormatException ex)
                    {
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_SavingASetupAs, SetupResources.ConsiderSaveAsOrExportingFromNodes);
                    }
                    finally
                    {
                        // Runs after a failed write, including one whose exception is not caught
                        // here. It deletes the partly written file and any history created for it.
                        // An abort skips this, because nothing was written.
                        if (!success && doChangeVersionHistory)
                        {
                            // Clean up any file created before an error occurred.
                            newFilePath.TryDelete();
                            m_setupVersionControl.TryDeleteVersionHistory(newFilePath);
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Used by the Save As dialog to reject names whose file already exists in the setups
        /// directory.
        /// </summary>
        private bool IsNameInUse(string newName)
        {
            return File.Exists(GetFullPathFromSetupName(newName));
        }

        /// <summary>
        /// Example: the name "Line A" becomes the setups directory joined with "Line A", followed
        /// by the package extension.
        /// </summary>
        private static string GetFullPathFromSetupName(string setupName)
        {
            return Path.Combine(SetupsDirectory, setupName) + MetadataPackage.FileExtensionWithPeriod;
        }

        /// <summary>
        /// Save As stays available for read-only and unchanged setups.
        /// </summary>
        private void SaveAsSetupCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            OuterSetupViewModel setupVM = e.Parameter as OuterSetupViewModel;
            e.CanExecute = setupVM != null;
            e.Handled = true;
        }

        #endregion

        #region Send setup command

        /// <summary>
        /// Accepts either a whole setup or a single auxiliary; any other parameter disables Send.
        /// </summary>
        private void SendSetupCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var setupVM = e.Parameter as OuterSetupViewModel;
            if (setupVM != null)
            {
                e.CanExecute = setupVM.CanSend;
            }
            else
            {
                var auxiliaryVM = e.Parameter as SetupAuxiliaryViewModel;
                e.CanExecute = auxiliaryVM?.CanSend ?? false;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Resolves the setup and the auxiliary names to send: one name for an auxiliary parameter,
        /// all of the setup's auxiliaries for a setup. The main device's status decides whether to
        /// upgrade, change variant or check the capabilities token first. Those steps may close and
        /// reopen the setup, replacing setupVM, or null it to stop.
        /// </summary>
        private void SendSetupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var setupVM = default(OuterSetupViewModel);
            var canSend = false;
            var auxiliaryVM = e.Parameter as SetupAuxiliaryViewModel;
            if (auxiliaryVM != null)
            {
                setupVM = auxiliaryVM.Setup;
                canSend = auxiliaryVM.CanSend;
            }
            else
            {
                setupVM = e.Parameter as OuterSetupViewModel;
                canSend = ((setupVM != null) && setupVM.CanSend);
            }

            if (canSend)
            {
                // The empty name stands for the main device, so targetAuxiliaries contains
                // string.Empty only when the main device is a target.
                string[] targetAuxiliaries = auxiliaryVM != null ? new[] { auxiliaryVM.Name } : setupVM.Auxiliaries.Select(aux => aux.Name).ToArray();

                // The switch looks only at the main device's send status, keyed by the empty name.
                switch (setupVM.SendStatus[string.Empty])
                {
                    // An upgrade is only offered when the main device is being sent to; sending
                    // only to auxiliaries with a mismatched main device shows an error and stops.
                    case SetupSendStatus.SetupMetafileVersionTooLow:
                        if (targetAuxiliaries.Contains(string.Empty))
                        {
                            PromptAutoUpgradeSetup(ref setupVM);
                        }
                        else
                        {
                            string errorMessage = string.Format(CultureInfo.CurrentCulture,
                                SetupResources.Error_CantSendOnlyToAuxiliaryIfMainDeviceVersionDoesntMatch, setupVM.Key.MetafileName);
                            MessageBox.Show(Application.Current.MainWindow, errorMessage, ApplicationDetails.FullApplicationTitle,
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            setupVM = null;
                        }
                        break;
                    // With a variant mismatch, the dialog may offer changing either side. The next
                    // case only allows changing the setup to match the device.
                    case SetupSendStatus.VariantMismatch:
                        if (targetAuxiliaries.Contains(string.Empty))
                        {
                            PromptAutoChangeVariant(ref setupVM, allowDeviceChange: true);
                        }
                        else
                        {
                            string errorMessage = string.Format(CultureInfo.CurrentCulture,
                                SetupResources.Error_CantSendOnlyToAuxiliaryIfMainDeviceVariantDoesntMatch, setupVM.Key.MetafileName);
                            MessageBox.Show(Application.Current.MainWindow, errorMessage, ApplicationDetails.FullApplicationTitle,
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            setupVM = null;
                        }
                        break;
                    case SetupSendStatus.VariantMismatchCanOnlyChangeSetupToMatchDevice:
                        if (targetAuxiliaries.Contains(string.Empty))
                        {
                            PromptAutoChangeVariant(ref setupVM, allowDeviceChange: false);
                        }
                        else
                        {
                            string errorMessage = string.Format(CultureInfo.CurrentCulture,
                                SetupResources.Error_CantSendOnlyToAuxiliaryIfMainDeviceVariantDoesntMatch, setupVM.Key.MetafileName);
                            MessageBox.Show(Application.Current.MainWindow, errorMessage, ApplicationDetails.FullApplicationTitle,
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            setupVM = null;
                        }
                        break;
                    default:
                        // For every other status, a capabilities token must exist for the active
                        // device's name, variant version, variant and serial number; without one,
                        // an error is shown and the send is dropped.
                        var activeDevice = m_commsManager.ActiveDevice;
                        if (CapabilitiesTokenCache.Instance.GetToken(
                            activeDevice.DeviceName,
                            activeDevice.VariantVersion,
                            activeDevice.Variant,
                            activeDevice.Key.SerialNumber) == null)
                        {
                            string errorMessage = string.Format(CultureInfo.CurrentCulture,
                                SetupResources.RequestedCapabilitiesTokenIsCorrupt, VariantPackage.GetFullVariantName(
                                    activeDevice.DeviceName,
                                    activeDevice.Variant,
                                    activeDevice.VariantVersion),
                                activeDevice.Key.SerialNumber);
                            MessageBox.Show(Application.Current.MainWindow, errorMessage, ApplicationDetails.FullApplicationTitle,
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            setupVM = null;
                        }
                        break;
                }

                // Uses the possibly reopened setupVM, so the auxiliaries come from the reloaded
                // setup after an upgrade or variant change.
                if (setupVM != null)
                {
                    var targetedAuxiliaries = setupVM.Auxiliaries.Where(aux => targetAuxiliaries.Contains(aux.Name));
                    // If any target cannot receive, the user confirms sending to only those that
                    // can; a null reply cancels the send.
                    if (targetedAuxiliaries.Any(aux => !aux.CanSend))
                    {
                        targetAuxiliaries = PromptSendToAvailable(targetedAuxiliaries);
                    }

                    if (targetAuxiliaries != null)
                    {
                        setupVM.Send(targetAuxiliaries);
                    }
                }
            }
        }

        #endregion

        #region Send updates command

        /// <summary>
        /// Needs an IOuterSetupViewModel parameter whose CanSendUpdates is true.
        /// </summary>
        private void SendSetupUpdatesCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            IOuterSetupViewModel setupVM = e.Parameter as IOuterSetupViewModel;
            e.CanExecute = ((setupVM != null) && setupVM.CanSendUpdates);
            e.Handled = true;
        }

        private void SendSetupUpdatesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            IOuterSetupViewModel setupVM = e.Parameter as IOuterSetupViewModel;
            // Checks CanSendUpdates again, since Executed can be raised without a fresh
            // CanExecute.
            if ((setupVM != null) && setupVM.CanSendUpdates)
            {
                setupVM.SendUpdates();
            }
        }

        #endregion

        #region Restore sent values command

        private void RestoreSentValuesCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            IOuterSetupViewModel setupVM = e.Parameter as IOuterSetupViewModel;
            e.CanExecute = ((setupVM != null) && setupVM.CanRestoreSentValues);
            e.Handled = true;
        }

        /// <summary>
        /// Rechecks CanRestoreSentValues at execution time before restoring.
        /// </summary>
        private void RestoreSentValuesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            IOuterSetupViewModel setupVM = e.Parameter as IOuterSetupViewModel;
            if ((setupVM != null) && setupVM.CanRestoreSentValues)
            {
                setupVM.RestoreSentValues();
            }
        }

        #endregion

        #region Send setup helpers

        /// <summary>
        /// Upgrades the setup's metadata and reopens it for sending. Every path that does not
        /// reopen leaves setupPackageVM null, which stops the send. The device and path are read
        /// before CloseSetup, since closing disposes the view model.
        /// </summary>
        private void PromptAutoUpgradeSetup(ref OuterSetupViewModel setupPackageVM)
        {
            var autoUpgradeWindow = new AutoUpgradeSetupWindow();
            autoUpgradeWindow.Owner = Application.Current.MainWindow;
            if (autoUpgradeWindow.ShowDialog() == true)
            {
                var activeDevice = m_commsManager.ActiveDevice;
                var filePath = setupPackageVM.FilePath;
                if (!CloseSetup(setupPackageVM))
                {
                    setupPackageVM = null;
                    return;
                }
                setupPackageVM = null;

                if (m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadata)
                {
                    MetadataKey selectedMetadataKey = null;
                    if (!string.IsNullOrEmpty(activeDevice.Key?.MetadataName))
                    {
                        // Device returns the major part of the assembly version, so we need to make a MetadataKey...
                        var deviceVersion = new MetadataKey(activeDevice.Key.MetadataName, new Version(activeDevice.MetafileVersion, 0));
                        selectedMetadataKey = m_metadataCache.GetLatestMetadataKey(deviceVersion);
                    }

                    // When no key could be derived, the user is asked to choose the metadata.
                    if (selectedMetadataKey != null)
                    {
                        m_setupRepository.ChangeMetadata(filePath, selectedMetadataKey);
                    }
                    else
                    {
                        m_setupRepository.PromptChangeMetadata(filePath);
                    }
                }
                else
                {
                    m_setupRepository.PromptChangeMetadata(filePath);
                }
                // Reopened editable with the send flag set, and added as a tab.
                setupPackageVM = (OuterSetupViewModel)OpenSetup(filePath, true, false, true, false);
            }
            else
                setupPackageVM = null;
        }

        /// <summary>
        /// Shows the variant dialog and carries out the chosen side. Cancel, a dismissed dialog or
        /// a failed device change nulls setupPackageVM so the send stops.
        /// </summary>
        private void PromptAutoChangeVariant(ref OuterSetupViewModel setupPackageVM, bool allowDeviceChange)
        {
            var activeDevice = m_commsManager.ActiveDevice;
            var autoChangeVariantWindow = new AutoChangeVariantWindow(activeDevice.DeviceName, activeDevice.Variant, activeDevice.VariantVersion,
                setupPackageVM.Variant, setupPackageVM.VariantVersion, setupPackageVM, allowDeviceChange);
            autoChangeVariantWindow.Owner = Application.Current.MainWindow;

            if (autoChangeVariantWindow.ShowDialog() == true)
            {
                switch (autoChangeVariantWindow.Result)
                {
                    case AutoChangeVariantResult.UseDeviceVariant:
                        ChangeSetupVariantToMatchDevice(ref setupPackageVM, activeDevice);
                        break;
                    case AutoChangeVariantResult.UseSetupVariant:
                        var changed = ChangeDeviceVariantToMatchSetup(activeDevice, setupPackageVM.Variant, setupPackageVM.VariantVersion);
                        if (!changed)
                            setupPackageVM = null;
                        break;
                    case AutoChangeVariantResult.Cancel:
                        setupPackageVM = null;
                        break;
                    default:
                        throw new InvalidEnumArgumentException("Invalid AutoChangeVariantResult");
                }
            }
            else
                setupPackageVM = null;
        }

        /// <summary>
        /// Closes the setup, rewrites its file to the device's variant, then reopens it for
        /// sending. If CloseSetup refuses, nothing is changed and the send stops. The original send
        /// status is captured before closing because it selects the fallback below.
        /// </summary>
        private void ChangeSetupVariantToMatchDevice(ref OuterSetupViewModel setupPackageVM, IDevice activeDevice)
        {
            var setupFilePath = setupPackageVM.FilePath;
            var originalSendStatus = setupPackageVM.SendStatus[string.Empty];
            if (!CloseSetup(setupPackageVM))
            {
                setupPackageVM = null;
                return;
            }
            setupPackageVM = null;

            CapabilitiesTokenPackage token = null;
            // An empty device variant strips the variant from the setup file; this branch skips
            // the lock.
            if (string.IsNullOrEmpty(activeDevice.Variant))
            {
                SetupPackage.RemoveVariant(setupFilePath);
            }
            else
            {
                // If the device has a pending change (device program has been sent to the device but it's not yet rebooted),
                // we want to get the token matching the pending change to the device variant, not the current device variant.
                if (activeDevice.IsVariantChangePending)
                {
                    token = CapabilitiesTokenCache.Instance.GetToken(
                        activeDevice.DeviceName,
                        activeDevice.VariantVersion,
                        activeDevice.Variant,
                        activeDevice.Key.SerialNumber);
                }

                // Falls back to a token matched on the variant's major version only.
                if (token == null)
                {
                    // Try getting a non-exact variant version match
                    token = CapabilitiesTokenCache.Instance.GetToken(
                         activeDevice.DeviceName,
                         activeDevice.VariantVersion.Major,
                         activeDevice.Variant,
                         activeDevice.Key.SerialNumber);
                }

                if (!SetupPackageExtensions.ChangeVariant(setupFilePath, token))
                {
                    // Only for the status where the setup must match the device, a token for the
                    // exact version is fetched and the variant is forced without a license.
                    // Otherwise the repository's variant change is used.
                    if (originalSendStatus == SetupSendStatus.VariantMismatchCanOnlyChangeSetupToMatchDevice)
                    {
                        // We found the need to change the setup variant, so now force the change without a new license.
                        token = CapabilitiesTokenCache.Instance.GetToken(
                            activeDevice.DeviceName,
                            activeDevice.VariantVersion,
                            activeDevice.Variant,
                            activeDevice.Key.SerialNumber);

                        if (token != null)
                        {
                            SetupPackageExtensions.ChangeVariantWithoutLicense(setupFilePath, token);
                        }
                    }
                    else
                    {
                        SetupRepositoryViewModel.ChangeSetupVariant(setupFilePath, activeDevice.DeviceName);
                    }
                }

                // The file is locked after any variant change in this branch, including a failed
                // forced change.
                SetupPackageExtensions.Lock(setupFilePath);
            }

            setupPackageVM = (OuterSetupViewModel)OpenSetup(setupFilePath, true, false, true, false);
        }

        /// <summary>
        /// Only an EthernetDevice can be changed; any other device returns false with no message.
        /// An empty variant name removes the device's variant. Otherwise a token for the exact
        /// version is required, and a missing token shows an error and returns false.
        /// </summary>
        private static bool ChangeDeviceVariantToMatchSetup(IDevice activeDevice, string variantName, Version variantVersion)
        {
            bool result = false;
            var ethernetDevice = activeDevice as EthernetDevice;
            if (ethernetDevice != null)
            {
                if (string.IsNullOrEmpty(variantName))
                {
                    ethernetDevice.RemoveVariant();
                    result = true;
                }
                else
                {
                    var token = CapabilitiesTokenCache.Instance.GetToken(activeDevice.DeviceName, variantVersion, variantName, activeDevice.Key.SerialNumber);
                    if (token != null)
                    {
                        ethernetDevice.SetVariant(token);
                        result = true;
                    }
                    else
                    {
                        string errorMessage = string.Format(CultureInfo.CurrentCulture, SetupResources.FailedToFindVariant,
                            VariantPackage.GetFullVariantName(activeDevice.DeviceName, variantName, variantVersion), activeDevice.Key.SerialNumber);
                        MessageBox.Show(Application.Current.MainWindow, errorMessage, ApplicationDetails.FullApplicationTitle,
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the sendable auxiliary names in sorted order when the user confirms, or null
        /// when the dialog is dismissed. The empty main-device name is shown to the user as the
        /// device's name, but the raw names are returned.
        /// </summary>
        private string[] PromptSendToAvailable(IEnumerable<SetupAuxiliaryViewModel> auxiliaries)
        {
            string[] result = null;
            var activeDevice = m_commsManager.ActiveDevice;

            // Auxiliary names are sorted, so the default auxiliary (empty name) comes first.
            var availableAuxiliaries = auxiliaries
                .Where(aux => aux.CanSend)
                .OrderBy(aux => aux.Name)
                .Select(aux => aux.Name)
                .ToArray();
            var displayedAuxiliaries = availableAuxiliaries.Select(name => string.IsNullOrEmpty(name) ? activeDevice.DeviceName : name).ToArray();

            var unavailableAuxiliaries = auxiliaries
                .Where(aux => !aux.CanSend)
                .OrderBy(aux => aux.Name)
                .Select(aux => string.IsNullOrEmpty(aux.Name) ? activeDevice.DeviceName : aux.Name)
                .ToArray();

            var messageBox = new MissingAuxiliariesSendWindow
            {
                DataContext = new MissingAuxiliariesSendViewModel(displayedAuxiliaries, unavailableAuxiliaries),
                Owner = Application.Current.MainWindow
            };
            if (messageBox.ShowDialog() == true)
            {
                result = availableAuxiliaries;
            }
            return result;
        }

        #endregion

        #endregion

        #region Navigate commands

        /// <summary>
        /// Executed casts the parameter directly, relying on this check having allowed only
        /// OuterSetupViewModel. The forward, undo and redo pairs below follow the same pattern.
        /// </summary>
        private void NavigateBackwardCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var setupVM = e.Parameter as OuterSetupViewModel;
            e.CanExecute = (setupVM != null) && setupVM.CanNavigateBackward;
            e.Handled = true;
        }

        private void NavigateBackwardCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var setupVM = (OuterSetupViewModel)e.Parameter;
            setupVM.NavigateBackward();
        }

        private void NavigateForwardCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var setupVM = e.Parameter as OuterSetupViewModel;
            e.CanExecute = (setupVM != null) && setupVM.CanNavigateForward;
            e.Handled = true;
        }

        private void NavigateForwardCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var setupVM = (OuterSetupViewModel)e.Parameter;
            setupVM.NavigateForward();
        }

        #endregion

        #region Undo/Redo

        private void UndoCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var setupVM = e.Parameter as OuterSetupViewModel;
            e.CanExecute = (setupVM != null) && setupVM.CanUndo;
            e.Handled = true;
        }

        private void UndoCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var setupVM = (OuterSetupViewModel)e.Parameter;
            setupVM.Undo();
        }

        private void RedoCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var setupVM = e.Parameter as OuterSetupViewModel;
            e.CanExecute = (setupVM != null) && setupVM.CanRedo;
            e.Handled = true;
        }

        private void RedoCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var setupVM = (OuterSetupViewModel)e.Parameter;
            setupVM.Redo();
        }

        #endregion

        #region Setup compare command

        private void CloseSetupComparisonCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var setupVM = e.Parameter as ISetupComparisonViewModel;
            e.CanExecute = (setupVM != null);
            e.Handled = true;
        }

        /// <summary>
        /// Removing first lets DetermineSelectedItem keep or reset the selection; the comparison is
        /// disposed only once its tab is gone.
        /// </summary>
        private void CloseSetupComparisonCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var setupComparison = e.Parameter as ISetupComparisonViewModel;
            if (setupComparison != null)
            {
                OpenSetupComparisons.Remove(setupComparison);
                setupComparison.Dispose();
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Named routed commands with no text or gestures, handled through the bindings made in the
        /// constructor.
        /// </summary>
        public static readonly ICommand SendSetupCommand = new RoutedUICommand();
        public static readonly ICommand SendSetupUpdatesCommand = new RoutedUICommand();
        public static readonly ICommand RestoreSentValuesCommand = new RoutedUICommand();

        public static readonly ICommand NavigateBackwardCommand = new RoutedUICommand();
        public static readonly ICommand NavigateForwardCommand = new RoutedUICommand();

        public static readonly ICommand UndoCommand = new RoutedUICommand();
        public static readonly ICommand RedoCommand = new RoutedUICommand();

        public static readonly ICommand CloseSetupComparisonCommand = new RoutedUICommand();

        /// <summary>
        /// Cached so the repository's update notification does not allocate new arguments each
        /// time.
        /// </summary>
        static readonly PropertyChangedEventArgs s_areSetupUpdatesAvailablePropertyChangedEventArgs = new PropertyChangedEventArgs("AreSetupUpdatesAvailable");

        static readonly PropertyChangedEventArgs s_backwardsStackPropertyChangedEventArgs = new PropertyChangedEventArgs("BackwardsStack");
        static readonly PropertyChangedEventArgs s_forwardsStackPropertyChangedEventArgs = new PropertyChangedEventArgs("ForwardsStack");
        static readonly PropertyChangedEventArgs s_undoStackPropertyChangedEventArgs = new PropertyChangedEventArgs("UndoStack");
        static readonly PropertyChangedEventArgs s_redoStackPropertyChangedEventArgs = new PropertyChangedEventArgs("RedoStack");
        
        /// <summary>
        /// Source name attached to every log entry and reported error from this class.
        /// </summary>
        private const string s_logSource = "SetupSectionViewModel";
        #region Fields

        /// <summary>
        /// Filled lazily by SetupsDirectory and shared by all instances.
        /// </summary>
        static string s_setupsDirectory;

        /// <summary>
        /// Null only after Dispose.
        /// </summary>
        private SetupRepositoryViewModel m_setupRepository;
        /// <summary>
        /// Not readonly because Dispose nulls it after unsubscribing; the same holds for
        /// m_setupOptions.
        /// </summary>
        private IDiagnosticOptions m_diagnosticOptions;
        private ISetupOptions m_setupOptions;
        private readonly ISetupVersionControl m_setupVersionControl;
        private readonly ISetupComparisonDialogDisplayer m_setupComparisonDialogDisplayer;
        private readonly MetadataCache m_metadataCache;
        /// <summary>
        /// The default view over Tabs; its CurrentItem is the selected tab that the stack
        /// properties and selection logic read.
        /// </summary>
        private readonly ICollectionView m_tabsCollectionView;
        private readonly IDeviceNameCache m_deviceNameCache;
        private readonly ICommsManager m_commsManager;
        private readonly ICurrentApplicationWrapper m_currentApplicationWrapper;
        private readonly IStyledMessageBoxHelper m_messageBoxHelper;
        private readonly ISetupComparer m_setupComparer;
        private readonly IAutoSetupBackupFactory m_setupBackup;
        private readonly ISetupRestore m_setupRestore;
        private readonly IChangelogDialogDisplayer m_changelogDialogDisplayer;

        #endregion

        #region Setup properties

        bool m_showSetupTabWarning;

        #endregion


    }
}
