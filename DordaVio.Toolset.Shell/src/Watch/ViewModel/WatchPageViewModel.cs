namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    using Config;
    using Controls;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Timers;
    using System.Windows.Controls;
    using System.Xml.Serialization;
    using System.Windows.Threading;
    using ViewModels;
    using Xceed.Wpf.AvalonDock;
    using Xceed.Wpf.AvalonDock.Layout;

    /// <summary>
    /// View model for a watch page.
    /// </summary>
    internal class WatchPageViewModel
        : DisposableNotifyPropertyChangedBase, IWatchPageViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WatchPageViewModel" /> class.
        /// </summary>
        private WatchPageViewModel()
        {
            // The timer is hooked in the shared private constructor so both public constructors
            // get the delayed layout save.
            m_updateTimer.Elapsed += m_updateTimer_Elapsed;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WatchPageViewModel" /> class.
        /// </summary>
        /// <param name="watchSectionViewModel">The parent watch section view model.</param>
        /// <param name="watchSectionContext">The watch section context.</param>
        public WatchPageViewModel(WatchSectionViewModel watchSectionViewModel, Service.WatchSectionContext watchSectionContext)
            : this()
        {
            WatchSectionViewModel = watchSectionViewModel;
            WatchSectionContext = watchSectionContext;

            // default channel list control
            m_watchControls = new ObservableCollection<IWatchControlViewModel>(new[] { new ChannelListViewModel(watchSectionContext, this) });
            m_watchControls.CollectionChanged += m_watchControls_CollectionChanged;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WatchPageViewModel" /> class.
        /// </summary>
        /// <param name="watchSectionViewModel">The parent watch section view model.</param>
        /// <param name="watchSectionContext">The watch section context.</param>
        /// <param name="config">The configuration.</param>
        internal WatchPageViewModel(WatchSectionViewModel watchSectionViewModel, Service.WatchSectionContext watchSectionContext, WatchPageConfig config)
            : this()
        {
            WatchSectionViewModel = watchSectionViewModel;
            WatchSectionContext = watchSectionContext;

            Name = config.Name;
            // Controls loaded from config replace the default channel list; ConfigurationLayout
            // holds the saved docking layout until a DockingManager is attached.
            m_watchControls = config.CreateControlViewModels(watchSectionContext, this);
            m_watchControls.CollectionChanged += m_watchControls_CollectionChanged;
            ConfigurationLayout = config.LayoutRoot;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The collection handler is removed before the controls are disposed and cleared,
                // so Clear does not raise HasWatchControls on a page being disposed.
                if (m_watchControls != null)
                {
                    m_watchControls.CollectionChanged -= m_watchControls_CollectionChanged;
                    foreach(IWatchControlViewModel watchControlViewModel in m_watchControls)
                    {
                        watchControlViewModel.Dispose();
                    }
                    m_watchControls.Clear();
                    m_watchControls = null;
                }

                if (m_updateTimer != null)
                {
                    m_updateTimer.Elapsed -= m_updateTimer_Elapsed;
                    m_updateTimer.Dispose();
                    m_updateTimer = null;
                }

                // The layout events are unhooked before the references are dropped; otherwise the
                // layout would keep this page alive and keep restarting a disposed timer.
                UnhookDisplayLayout();
                m_displayLayout = null;
                if (m_dockingManager != null)
                {
                    m_dockingManager.LayoutChanged -= m_dockingManager_LayoutChanged;
                    m_dockingManager = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is visible.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsVisible
        {
            get
            {
                return m_isPageVisible;
            }
            set
            {
                // Controls are updated only on a real change, inside one change scope of the
                // context, so the channel changes are grouped instead of applied one control at a
                // time.
                if (m_isPageVisible != value)
                {
                    if (m_watchControls != null)
                    {
                        using (WatchSectionContext.GetChangeScope())
                        {
                            foreach (IWatchControlViewModel item in m_watchControls)
                            {
                                item.IsVisible = value;
                            }
                        }
                    }

                    m_isPageVisible = value;
                    if (m_isPageVisible)
                    {
                        Diagnostics.Log.Add(Diagnostics.Severity.Info, s_source, "Selected watch page '{0}'", Name);
                    }
                    else
                    {
                        Diagnostics.Log.Add(Diagnostics.Severity.Info, s_source, "Deselected watch page '{0}'", Name);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the parent watch section view model.
        /// </summary>
        /// <value>
        /// The parent watch section view model.
        /// </value>
        public WatchSectionViewModel WatchSectionViewModel { get; private set; }

        /// <summary>
        /// Gets the watch section context.
        /// </summary>
        /// <value>
        /// The watch section context.
        /// </value>
        public Service.WatchSectionContext WatchSectionContext { get; private set; }

        /// <summary>
        /// Gets or sets the name of this watch page.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                Set(s_nameChangedEventArgs, ref m_name, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether is in edit mode.
        /// </summary>
        /// <value>
        /// <c>true</c> if is in edit mode; otherwise, <c>false</c>.
        /// </value>
        public bool IsInEditMode
        {
            get
            {
                return m_isInEditMode;
            }
            set
            {
                Set(s_isInEditModeChangedEventArgs, ref m_isInEditMode, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get
            {
                // A page counts as selected only while a DockingManager is attached to it; the
                // view sets and clears DockingManager when the page is shown or left.
                return DockingManager != null;
            }
        }

        /// <summary>
        /// Gets the watch controls.
        /// </summary>
        /// <value>
        /// The watch controls.
        /// </value>
        public IEnumerable<IWatchControlViewModel> WatchControls
        {
            get
            {
                return m_watchControls;
            }
        }

        /// <summary>
        /// Handles the CollectionChanged event of the m_watchControls control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void m_watchControls_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(s_hasWatchControlsChangedEventArgs);
            OnPropertyChanged(s_chartRecorderLimitReachedChangedEventArgs);
        }

        /// <summary>
        /// Gets a value indicating whether this instance has watch controls.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has watch controls; otherwise, <c>false</c>.
        /// </value>
        public bool HasWatchControls
        {
            get
            {
                return m_watchControls.Any();
            }
        }

        /// <summary>
        /// Gets the settings control.
        /// </summary>
        /// <value>
        /// The settings control.
        /// </value>
        public Control SettingsControl
        {
            get
            {
                return m_settingsControl;
            }
            private set
            {
                Set(s_settingsControlChangedArgs, ref m_settingsControl, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the settings panel is visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if visible; otherwise, <c>false</c>.
        /// </value>
        public bool SettingsPanelIsVisible
        {
            get
            {
                return m_settingsPanelIsVisible;
            }
            set
            {
                // Closing the panel throws the settings control away: its DataContext is cleared
                // first so bindings let go of the settings view model, then the control is
                // disposed if it can be. Opening it again builds a new one.
                if (Set(s_settingsPanelIsVisibleChangedArgs, ref m_settingsPanelIsVisible, value) && !value && SettingsControl != null)
                {
                    SettingsControl.DataContext = null;
                    (SettingsControl as IDisposable)?.Dispose();
                    SettingsControl = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the docking manager.
        /// </summary>
        /// <value>
        /// The docking manager.
        /// </value>
        public DockingManager DockingManager
        {
            get
            {
                return m_dockingManager;
            }
            set
            {
                // The old manager is unhooked before the new one is taken, so a manager that is
                // swapped or cleared stops raising layout events here.
                if (m_dockingManager != null)
                {
                    m_dockingManager.LayoutChanged -= m_dockingManager_LayoutChanged;
                    UnhookDisplayLayout();
                }

                m_dockingManager = value;

                if (m_dockingManager != null)
                {
                    m_dockingManager.LayoutChanged += m_dockingManager_LayoutChanged;
                    HookupDisplayLayout();
                    // The settings commands are refreshed at once because floating windows may
                    // already exist in the layout being attached.
                    UpdateControlsSettingsCommand();
                }
            }
        }

        /// <summary>
        /// Gets the configuration layout.
        /// </summary>
        /// <value>
        /// The configuration layout.
        /// </value>
        public LayoutRoot ConfigurationLayout
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether chart recorder limit has been reached.
        /// </summary>
        /// <value>
        /// <c>true</c> if chart recorder limit reached; otherwise, <c>false</c>.
        /// </value>
        public bool ChartRecorderLimitReached
        {
            get
            {
                bool chartRecordLimitReached = false;
                // The limit is reached at four chart recorders, so a fifth is refused: with 3 it
                // is false, with 4 it is true.
                if (m_watchControls.OfType<ChartRecorderViewModel>().Count() >= s_chartRecorderLimit)
                {
                    chartRecordLimitReached = true;
                }

                return chartRecordLimitReached;
            }
        }

        /// <summary>
        /// Handles the LayoutChanged event of the m_dockingManager control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void m_dockingManager_LayoutChanged(object sender, EventArgs e)
        {
            // LayoutChanged means the manager may hold a whole new LayoutRoot, so the events are
            // moved from the old root to the new one.
            HookupDisplayLayout();
            UpdateControlsSettingsCommand();
        }

        /// <summary>
        /// Hookups the display layout.
        /// </summary>
        private void HookupDisplayLayout()
        {
            // Unhooking first keeps handlers from being added twice when the same layout is hooked
            // up again.
            UnhookDisplayLayout();

            if (m_dockingManager != null)
            {
                m_displayLayout = m_dockingManager.Layout;
            }

            if (m_displayLayout != null)
            {
                m_displayLayout.ElementAdded += m_displayLayout_ElementAdded;
                m_displayLayout.ElementRemoved += m_displayLayout_ElementRemoved;
                m_displayLayout.Updated += m_displayLayout_Updated;
                if (m_displayLayout.FloatingWindows != null)
                {
                    m_displayLayout.FloatingWindows.CollectionChanged += m_displayLayout_FloatingWindows_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// Unhooks the display layout.
        /// </summary>
        private void UnhookDisplayLayout()
        {
            if (m_displayLayout != null)
            {
                m_displayLayout.ElementAdded -= m_displayLayout_ElementAdded;
                m_displayLayout.ElementRemoved -= m_displayLayout_ElementRemoved;
                m_displayLayout.Updated -= m_displayLayout_Updated;
                if (m_displayLayout.FloatingWindows != null)
                {
                    m_displayLayout.FloatingWindows.CollectionChanged -= m_displayLayout_FloatingWindows_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// Handles the ElementAdded event of the m_displayLayout control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="LayoutElementEventArgs"/> instance containing the event data.</param>
        private void m_displayLayout_ElementAdded(object sender, LayoutElementEventArgs e)
        {
            // Stop then Start restarts the one second wait, so a burst of layout events leads to
            // one save one second after the last event.
            m_updateTimer.Stop();
            m_updateTimer.Start();
        }

        /// <summary>
        /// Handles the ElementRemoved event of the m_displayLayout control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="LayoutElementEventArgs"/> instance containing the event data.</param>
        private void m_displayLayout_ElementRemoved(object sender, LayoutElementEventArgs e)
        {
            m_updateTimer.Stop();
            m_updateTimer.Start();
        }

        /// <summary>
        /// Handles the Updated event of the m_displayLayout control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void m_displayLayout_Updated(object sender, EventArgs e)
        {
            m_updateTimer.Stop();
            m_updateTimer.Start();
        }

        /// <summary>
        /// Handles the Elapsed event of the s_updateTimer object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ElapsedEventArgs"/> instance containing the event data.</param>
        private void m_updateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer fires on a worker thread; the timer is stopped so it fires once,
            // and the save is sent to the dispatcher of the thread that built the page, because
            // the docking layout may only be touched there.
            m_updateTimer.Stop();
            this.m_dispatcher.BeginInvoke(() =>
            {
                UpdateAndSaveLayout();
            });
        }

        /// <summary>
        /// Updates the and save layout.
        /// </summary>
        public void UpdateAndSaveLayout()
        {
            // A delayed save can arrive after the page was disposed or left, so it is skipped when
            // there is no manager.
            if (!IsDisposed && DockingManager != null)
            {
                // give an id to channel window that don't have one already
                var descendents = DockingManager.Layout.Descendents();
                var layoutElements = descendents.OfType<LayoutContent>();
                foreach (LayoutContent layoutSingleElement in layoutElements)
                {
                    // Panels without a ContentId take one from their watch control view model, so
                    // the saved layout can be matched to the saved controls when it is loaded
                    // again.
                    if (String.IsNullOrWhiteSpace(layoutSingleElement.ContentId))
                    {
                        Control control = layoutSingleElement.Content as Control;
                        if (control != null)
                        {
                            var controlInstance = control.DataContext as IWatchControlViewModel;
                            if (controlInstance != null)
                            {
                                layoutSingleElement.ContentId = controlInstance.ContentId;
                            }
                        }
                    }
                }

                // A copy is stored so later changes to the live layout do not change the saved
                // configuration until the next save.
                ConfigurationLayout = CloneLayout(DockingManager.Layout);

                WatchSectionViewModel.Save();
            }
        }

        /// <summary>
        /// Clones the layout.
        /// </summary>
        /// <param name="layout">The layout to clone.</param>
        /// <returns>A cloned layout.</returns>
        /// <remarks>This might look ugly, but there doesn't seem to be another way to do this.</remarks>
        private static LayoutRoot CloneLayout(LayoutRoot layout)
        {
            LayoutRoot rootCopy = null;
            // The layout is copied by writing it to XML in memory and reading it back, which gives
            // a separate object tree.
            using (Stream stream = new MemoryStream())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LayoutRoot));

                using (StreamWriter writer = new StreamWriter(stream))
                {
                    serializer.Serialize(writer, layout);
                    // The writer is not flushed before the seek, so the copy depends on the data
                    // written reaching the stream by this point.
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        rootCopy = serializer.Deserialize(reader) as LayoutRoot;
                    }
                }
            }

            return rootCopy;
        }

        /// <summary>
        /// Removes the watch control.
        /// </summary>
        /// <param name="control">The control.</param>
        public void RemoveWatchControl(IWatchControlViewModel control)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }

            // The control is hidden before removal so its channels stop being shown, and it is
            // disposed only after it leaves the collection.
            control.IsVisible = false;
            m_watchControls.Remove(control);
            control.Dispose();
        }

        /// <summary>
        /// Adds the watch control.
        /// </summary>
        /// <param name="control">The control.</param>
        public void AddWatchControl(IWatchControlViewModel control)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }

            // A new control follows the page visibility, so adding to a hidden page does not show
            // its channels.
            control.IsVisible = IsVisible;
            m_watchControls.Add(control);
        }

        /// <summary>
        /// Shows the settings.
        /// </summary>
        /// <param name="watchControlViewModel">The watch control view model.</param>
        /// <exception cref="System.ArgumentNullException">watchControlViewModel</exception>
        public void ShowSettings(IWatchControlViewModel watchControlViewModel)
        {
            if (watchControlViewModel == null)
            {
                throw new ArgumentNullException("watchControlViewModel");
            }

            SettingsControl = watchControlViewModel.CreateSettingsControl();
            SettingsPanelIsVisible = true;
        }

        /// <summary>
        /// Handles the CollectionChanged event of the m_displayLayout_FloatingWindows control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void m_displayLayout_FloatingWindows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateControlsSettingsCommand();
        }

        /// <summary>
        /// Updates the controls settings command.
        /// </summary>
        private void UpdateControlsSettingsCommand()
        {
            // This is called only once a layout is hooked up; settings stay disabled for every
            // control while any floating window is open.
            bool hasFloatingWindows = m_displayLayout.FloatingWindows.Count > 0;
            foreach (IWatchControlViewModel control in m_watchControls)
            {
                // Every control is cast to WatchControlViewModel, so every control on the page has
                // to derive from it.
                WatchControlViewModel watchControlViewModel = (WatchControlViewModel)control;
                ((ParameterlessCommand)watchControlViewModel.ShowSettingsCommand).IsExecuteDisabled = hasFloatingWindows;
            }
        }

        /// <summary>
        /// The s_source
        /// </summary>
        private const string s_source = "Watch Page";

        /// <summary>
        /// The watch page name
        /// </summary>
        private string m_name;

        /// <summary>
        /// The name changed event arguments
        /// </summary>
        private static readonly PropertyChangedEventArgs s_nameChangedEventArgs = new PropertyChangedEventArgs("Name");

        /// <summary>
        /// The is in edit mode
        /// </summary>
        private bool m_isInEditMode;

        /// <summary>
        /// The is in edit mode changed event arguments
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isInEditModeChangedEventArgs = new PropertyChangedEventArgs("IsInEditMode");

        /// <summary>
        /// The watch controls
        /// </summary>
        private ObservableCollection<IWatchControlViewModel> m_watchControls;

        /// <summary>
        /// The has watch controls changed event arguments
        /// </summary>
        private static readonly PropertyChangedEventArgs s_hasWatchControlsChangedEventArgs = new PropertyChangedEventArgs("HasWatchControls");

        /// <summary>
        /// The settings control
        /// </summary>
        private Control m_settingsControl;

        /// <summary>
        /// The SettingsControl changed arguments
        /// </summary>
        private static readonly PropertyChangedEventArgs s_settingsControlChangedArgs = new PropertyChangedEventArgs("SettingsControl");

        /// <summary>
        /// The settings panel is visible
        /// </summary>
        private bool m_settingsPanelIsVisible;

        /// <summary>
        /// The settings panel is visible changed event arguments
        /// </summary>
        private static readonly PropertyChangedEventArgs s_settingsPanelIsVisibleChangedArgs = new PropertyChangedEventArgs("SettingsPanelIsVisible");

        /// <summary>
        /// The is page visible
        /// </summary>
        private bool m_isPageVisible;

        /// <summary>
        /// The update timer
        /// </summary>
        /// <remarks>Used to help avoid performing to many updates in a short space of time. If a stack of changes get pushed into the update timer, it resets itself until the time has elapsed prior to pushing out any updates; this means the updates are batched.</remarks>
        private Timer m_updateTimer = new Timer(1000.0);

        /// <summary>
        /// The constant chart recorder limit
        /// </summary>
        private const int s_chartRecorderLimit = 4;

        /// <summary>
        /// The chart recorder limit reached changed event arguments
        /// </summary>
        private static readonly PropertyChangedEventArgs s_chartRecorderLimitReachedChangedEventArgs = new PropertyChangedEventArgs("ChartRecorderLimitReached");

        /// <summary>
        /// The WatchControls docking manager
        /// </summary>
        private DockingManager m_dockingManager;

        /// <summary>
        /// The display layout
        /// </summary>
        private LayoutRoot m_displayLayout;

        /// <summary>
        /// The dispatcher of the current thread.
        /// </summary>
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
    }
}
