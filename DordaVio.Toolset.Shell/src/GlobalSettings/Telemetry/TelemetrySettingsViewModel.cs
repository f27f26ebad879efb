#region Using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using DordaVio;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.Telemetry;
using DordaVio.Toolset.ViewModels;

#endregion

namespace DordaVio.Toolset.Shell.GlobalSettings.Telemetry
{
    /// <summary>
    /// A <see cref="SettingsViewModelBase"/>-derived class that exposes
    /// telemetry setting changes.
    /// </summary>
    [DefaultView(typeof(TelemetrySettingsView))]
    public sealed class TelemetrySettingsViewModel : SettingsViewModelBase
    {
        #region Construction

        /// <summary>
        /// Creates a new <see cref="TelemetrySettingsViewModel"/> instance.
        /// </summary>
        /// <param name="telemetryOptions">
        /// A <see cref="TelemetryOptions"/> instance containing the current telemetry
        /// settings. These defaults are used to initialize the properties of this
        /// view model, and are updated with new values when the <see cref="Apply"/>
        /// method is called.
        /// </param>
        public TelemetrySettingsViewModel(TelemetryOptions telemetryOptions)
            : base(TelemetryResources.Error_TelemetrySettingsDisplayName)
        {
            // The options object is both the source of initial values and the target of Apply, so
            // it must not be null.
            if (telemetryOptions == null)
            {
                throw new ArgumentNullException(nameof(telemetryOptions));
            }

            m_telemetryOptions = telemetryOptions;

            AddNewSource    = new ParameterlessCommand(OnAddNewSource);
            RemoveSource    = new ParameterlessCommand(OnRemoveSource);

            // The default view wraps the same list instance that Sources returns. m_sources must
            // therefore be modified in place and never replaced, or the view would go stale.
            m_sourcesView   = CollectionViewSource.GetDefaultView(Sources);

            // Reset runs before the view handlers are attached, so loading the initial sources
            // neither marks the page dirty nor triggers those handlers.
            Reset();

            m_sourcesView.CurrentChanged    += m_sourcesView_CurrentChanged;
            m_sourcesView.CollectionChanged += m_sourcesView_CollectionChanged;
        }

        #endregion

        #region SettingsViewModelBase Members

        /// <summary>
        /// Creates the <see cref="TelemetrySettingsView"/> object bound to this view model.
        /// </summary>
        /// <returns>
        /// The <see cref="TelemetrySettingsView"/> instance.
        /// </returns>
        protected override System.Windows.FrameworkElement CreateSettingsView()
        {
            return new TelemetrySettingsView() { DataContext = this };
        }

        /// <summary>
        /// Applies any changes made by the user to the <see cref="TelemetryOptions"/> object that was
        /// used to construct this view model.
        /// </summary>
        public override void Apply()
        {
            // Nothing is written unless there are edits and the last validation allowed Apply. An
            // invalid page is therefore never persisted.
            if (this.HasUnsavedChanges && CanApply)
            {
                if (IsLoggingEnabled)
                {
                    // OnEvent is always set when logging is on. FixedInterval is added as a flag,
                    // and Reset reads the two back with != None and a mask test.
                    LoggingMode loggingMode = LoggingMode.OnEvent;
                    if (UpdateLoggedDataAtFixedIntervals)
                    {
                        loggingMode |= LoggingMode.FixedInterval;
                    }
                    m_telemetryOptions.LoggingMode = loggingMode;
                }
                else
                {
                    m_telemetryOptions.LoggingMode = LoggingMode.None;
                }

                // The interval is stored even when logging is off or not fixed-interval, so the
                // value survives toggling the mode.
                m_telemetryOptions.LoggingUpdateInterval    = LoggingUpdateInterval;
                m_telemetryOptions.IsTelemetryServer        = IsTelemetryServer;
                m_telemetryOptions.ToolsetClientsPort       = ToolsetClientsPort;
                m_telemetryOptions.DataAnalysisClientsPort  = DataAnalysisClientsPort;
                m_telemetryOptions.NewOutingOnOutingNumberChange = NewOutingOnOutingNumberChange;
                m_telemetryOptions.IsConnectedPCTelemetryEnabled = IsConnectedPCTelemetryEnabled;

                // Enumerate through the view models and just restore any sources
                // that haven't been changed.  This will save us a bit of work.
                var originalSources = new List<Source>(m_telemetryOptions.Sources);
                // Sources left unchanged keep their original objects in the options. Everything
                // else left in originalSources is either edited or deleted, and is removed below.
                // New sources have a null OriginalSource, so they are skipped here.
                foreach (var vm in Sources.Where(vm => !vm.HasUnsavedChanges))
                {
                    if (vm.OriginalSource != null)
                    {
                        originalSources.Remove(vm.OriginalSource);
                    }
                }

                // Remove any sources that need should be removed...
                foreach (var source in originalSources)
                {
                    m_telemetryOptions.Sources.Remove(source);
                }

                // Add any sources that need to be changed...
                foreach (var viewModel in Sources)
                {
                    if (viewModel.HasUnsavedChanges)
                    {
                        // Edited and new sources are not updated in place. A fresh source of the
                        // chosen type is created, filled and added, so changing a source's type is
                        // handled the same way as any other edit.
                        var source = m_telemetryOptions.Sources.Create(viewModel.SourceType);
                        viewModel.SaveChanges(source);
                        m_telemetryOptions.Sources.Add(source);
                    }
                }

                // Push the recongfigured options out to the physical storage.
                m_telemetryOptions.Save();

                // The flag is cleared only after Save, so an exception during saving leaves the
                // page marked as unsaved.
                HasUnsavedChanges = false;
            }
        }

        /// <summary>
        /// Resets the view model to the current settings in the <see cref="TelemetryOptions"/> object
        /// passed to the <see cref="TelemetrySettingsViewModel.TelemetrySettingsViewModel"/>
        /// constructor.
        /// </summary>
        public override void Reset()
        {
            // Reset the properties...
            m_isLoggingEnabled              = m_telemetryOptions.LoggingMode != LoggingMode.None;
            // FixedInterval is tested as a flag inside LoggingMode, matching how Apply combines it
            // with Standard.
            m_updateLoggedDataAtFixedIntervals = (m_telemetryOptions.LoggingMode & LoggingMode.FixedInterval) == LoggingMode.FixedInterval;
            m_loggingUpdateInterval         = m_telemetryOptions.LoggingUpdateInterval;
            m_isTelemetryServer             = m_telemetryOptions.IsTelemetryServer;
            m_toolsetClientsPort            = m_telemetryOptions.ToolsetClientsPort;
            m_dataAnalysisClientsPort       = m_telemetryOptions.DataAnalysisClientsPort;
            m_newOutingOnOutingNumberChange = m_telemetryOptions.NewOutingOnOutingNumberChange;
            m_isConnectedPCTelemetryEnabled = m_telemetryOptions.IsConnectedPCTelemetryEnabled;

            // Raise events on the properties...
            OnPropertyChanged(s_isLoggingEnabledPropertyChangedEventArgs);
            OnPropertyChanged(s_updateLoggedDataAtFixedIntervalsPropertyChangedEventArgs);
            OnPropertyChanged(s_loggingUpdateIntervalPropertyChangedEventArgs);
            OnPropertyChanged(s_isTelemetryServerPropertyChangedEventArgs);
            OnPropertyChanged(s_toolsetClientsPortPropertyChangedEventArgs);
            OnPropertyChanged(s_dataAnalysisClientsPortPropertyChangedEventArgs);
            OnPropertyChanged(s_newOutingOnOutingNumberChangePropertyChangedEventArgs);
            OnPropertyChanged(s_isConnectedPCTelemetryEnabledPropertyChangedEventArgs);

            // Recreate sources view models.
            foreach (var source in m_sources)
            {
                // Handlers are detached before the list is cleared. Otherwise discarded source
                // view models would keep calling back into this page.
                UnHookFromSourceChanges(source);
            }
            m_sources.Clear();
            foreach (var source in m_telemetryOptions.Sources)
            {
                var viewModel = new SourceViewModel(source);
                m_sources.Add(viewModel);
                HookUpToSourceChanges(viewModel);
            }

            // Rebuild the sources view...
            m_sourcesView.Refresh();
            // Selecting the first source updates RemoveSource's enabled state through
            // CurrentChanged. With an empty list there is no current item, so the command stays
            // disabled.
            m_sourcesView.MoveCurrentToFirst();

            // The flags are cleared last, because the property-change and refresh steps above can
            // set HasUnsavedChanges through handlers.
            HasUnsavedChanges = false;
        }

        /// <summary>
        /// The collection of telemetry sources.
        /// </summary>
        public IEnumerable<SourceViewModel> Sources
        {
            get { return m_sources; }
        }

        #endregion

        #region Settings Properties

        /// <summary>
        /// Indicates whether logging is enabled.
        /// </summary>
        public bool IsLoggingEnabled
        {
            get { return m_isLoggingEnabled; }
            set
            {
                if (m_isLoggingEnabled != value)
                {
                    m_isLoggingEnabled  = value;
                    HasUnsavedChanges   = true;

                    Validate();

                    OnPropertyChanged(s_isLoggingEnabledPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Indicates whether telemetry logging updates at fixed intervals.
        /// </summary>
        public bool UpdateLoggedDataAtFixedIntervals
        {
            get { return m_updateLoggedDataAtFixedIntervals; }
            set
            {
                if (m_updateLoggedDataAtFixedIntervals != value)
                {
                    m_updateLoggedDataAtFixedIntervals  = value;
                    HasUnsavedChanges                   = true;

                    Validate();

                    OnPropertyChanged(s_updateLoggedDataAtFixedIntervalsPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// The interval at which logged telemetry is updated, assuming <see cref="UpdateLoggedDataAtFixedIntervals"/> is true.
        /// </summary>
        public TimeSpan LoggingUpdateInterval
        {
            get { return m_loggingUpdateInterval; }
            set
            {
                if (m_loggingUpdateInterval != value)
                {
                    m_loggingUpdateInterval = value;
                    HasUnsavedChanges       = true;

                    Validate();

                    OnPropertyChanged(s_loggingUpdateIntervalPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// The minimum logging update interval enabled by the toolset.
        /// </summary>
        public static TimeSpan MinimumLoggingUpdateInterval
        {
            get { return TelemetryOptions.MinimumLoggingUpdateInterval; }
        }

        /// <summary>
        /// The maximum logging update interval enabled by the toolset.
        /// </summary>
        public static TimeSpan MaximumLoggingUpdateInterval
        {
            get { return TelemetryOptions.MaximumLoggingUpdateInterval; }
        }

        /// <summary>
        /// Indicates whether this instance should act as a central telemetry server, allowing
        /// multiple clients to connect and share telemetry streaming from each "source" running
        /// on this instance.
        /// </summary>
        public bool IsTelemetryServer
        {
            get { return m_isTelemetryServer; }
            set
            {
                if (m_isTelemetryServer != value)
                {
                    m_isTelemetryServer = value;
                    HasUnsavedChanges   = true;

                    Validate();

                    OnPropertyChanged(s_isTelemetryServerPropertyChangedEventArgs);
                    // The port fields depend on server mode for validation, so their bindings are
                    // refreshed when the mode changes.
                    OnPropertyChanged(s_toolsetClientsPortPropertyChangedEventArgs);
                    OnPropertyChanged(s_dataAnalysisClientsPortPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// These keys must match the bound property names so that validation errors attach to the
        /// right fields.
        /// </summary>
        private const string s_loggingUpdateIntervalPropertyName = "LoggingUpdateInterval";

        /// <summary>
        /// The network port used for Toolset client connections to the telemetry
        /// server instance.
        /// </summary>
        public int ToolsetClientsPort
        {
            get { return m_toolsetClientsPort; }
            set
            {
                if (m_toolsetClientsPort != value)
                {
                    m_toolsetClientsPort = value;
                    HasUnsavedChanges    = true;

                    Validate();

                    // Each port is validated against the other, so a change to either one notifies
                    // both, letting the clash error appear or clear on both fields.
                    OnPropertyChanged(s_toolsetClientsPortPropertyChangedEventArgs);
                    OnPropertyChanged(s_dataAnalysisClientsPortPropertyChangedEventArgs);
                }
            }
        }

        private const string s_toolsetClientsPortPropertyName = "ToolsetClientsPort";

        /// <summary>
        /// The network port used for Data Analysis application connections to the telemetry
        /// server instance.
        /// </summary>
        public int DataAnalysisClientsPort
        {
            get { return m_dataAnalysisClientsPort; }
            set
            {
                if (m_dataAnalysisClientsPort != value)
                {
                    m_dataAnalysisClientsPort   = value;
                    HasUnsavedChanges           = true;

                    Validate();

                    OnPropertyChanged(s_dataAnalysisClientsPortPropertyChangedEventArgs);
                    OnPropertyChanged(s_toolsetClientsPortPropertyChangedEventArgs);
                }
            }
        }

        private const string s_dataAnalysisClientsPortPropertyName = "DataAnalysisClientsPort";

        /// <summary>
        /// A value indicating whether the telemetry should start a new outing
        /// when an outing number property is changed.
        /// </summary>
        public bool NewOutingOnOutingNumberChange
        {
            get { return m_newOutingOnOutingNumberChange; }
            set
            {
                if (value != m_newOutingOnOutingNumberChange)
                {
                    m_newOutingOnOutingNumberChange = value;
                    HasUnsavedChanges = true;

                    Validate();

                    OnPropertyChanged(s_newOutingOnOutingNumberChangePropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Indicates whether telemetry from PC-connected ECUs is enabled.
        /// </summary>
        public bool IsConnectedPCTelemetryEnabled
        {
            get { return m_isConnectedPCTelemetryEnabled; }
            set
            {
                if (value != m_isConnectedPCTelemetryEnabled)
                {
                    m_isConnectedPCTelemetryEnabled = value;
                    HasUnsavedChanges               = true;

                    Validate();

                    OnPropertyChanged(s_isConnectedPCTelemetryEnabledPropertyChangedEventArgs);
                }
            }
        }

        #endregion

        #region Private Static Members

        private static readonly SourceConnectionComparer s_sourceConnectionComparer = new SourceConnectionComparer();

        #endregion

        #region Private Event Handlers

        private void m_sourcesView_CurrentChanged(object sender, EventArgs e)
        {
            // Remove is enabled only while a source is selected.
            RemoveSource.IsExecuteDisabled = m_sourcesView.CurrentItem == null;
        }

        private void m_sourcesView_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any add or remove in the view counts as an edit and re-checks duplicate names and
            // connections.
            HasUnsavedChanges = true;
            Validate();
        }

        private void HookUpToSourceChanges(SourceViewModel source)
        {
            source.PropertyChanged += source_PropertyChanged;
            source.HasUnsavedChangesChanged += source_HasUnsavedChangesChanged;
        }

        private void UnHookFromSourceChanges(SourceViewModel source)
        {
            source.PropertyChanged -= source_PropertyChanged;
            source.HasUnsavedChangesChanged -= source_HasUnsavedChangesChanged;
        }

        private void source_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Validate();
            // A change to one source can alter the uniqueness flags and validity of others, so
            // every binding is refreshed.
            OnPropertyChanged(PropertyChangedEventArgsExtensions.All);
        }

        private void source_HasUnsavedChangesChanged(object sender, EventArgs e)
        {
            // This only ever sets the flag. A source reverting its own edits does not clear the
            // page's unsaved state.
            HasUnsavedChanges = true;
        }

        #endregion

        /// <summary>
        /// Validates the state of the view model object, populating the <see cref="ValidationResults"/> array
        /// with any validation issues, and ensuring that the <see cref="SettingsViewModelBase.CanApply"/>
        /// property is set correctly.
        /// </summary>
        protected override void Validate()
        {
            ValidationResult toolsetClientsPortValidationResult     = ValidationResult.ValidResult;
            ValidationResult dataAnalysisClientsPortValidationResult= ValidationResult.ValidResult;
            // Port checks only run in server mode. Otherwise both results stay valid, so stale
            // port values never block Apply. The valid range is 1 to 65535 inclusive.
            if (m_isTelemetryServer)
            {
                if (ToolsetClientsPort <= 0 ||
                    ToolsetClientsPort > 65535)
                {
                    toolsetClientsPortValidationResult = new ValidationResult(false, TelemetryResources.Error_InvalidNetworkPort);
                }
                else if (ToolsetClientsPort == DataAnalysisClientsPort)
                {
                    toolsetClientsPortValidationResult = new ValidationResult(false, TelemetryResources.Error_IdenticalToolsetAndDataAnalysisPorts);
                }

                if (DataAnalysisClientsPort <= 0 ||
                    DataAnalysisClientsPort > 65535)
                {
                    dataAnalysisClientsPortValidationResult = new ValidationResult(false, TelemetryResources.Error_InvalidNetworkPort);
                }
                else if (DataAnalysisClientsPort == ToolsetClientsPort)
                {
                    dataAnalysisClientsPortValidationResult = new ValidationResult(false, TelemetryResources.Error_IdenticalToolsetAndDataAnalysisPorts);
                }
            }

            ValidationResult loggingUpdateIntervalValidationResult = ValidationResult.ValidResult;
            // The interval only matters when fixed-interval logging is active, so an out-of-range
            // value is ignored while it is switched off.
            if (IsLoggingEnabled && UpdateLoggedDataAtFixedIntervals)
            {
                if (LoggingUpdateInterval < TelemetrySettingsViewModel.MinimumLoggingUpdateInterval || LoggingUpdateInterval > TelemetrySettingsViewModel.MaximumLoggingUpdateInterval)
                {
                    // The bounds are passed as whole seconds, truncated. For example, a minimum of
                    // 0.5 s would appear as 0 in the message.
                    loggingUpdateIntervalValidationResult   = new ValidationResult(false, string.Format(System.Globalization.CultureInfo.CurrentCulture, TelemetryResources.Error_InvalidLoggingUpdateInterval, (int)TelemetrySettingsViewModel.MinimumLoggingUpdateInterval.TotalSeconds, (int)TelemetrySettingsViewModel.MaximumLoggingUpdateInterval.TotalSeconds));
                }
            }

            // First, sort the list...
            var sortedSources = new List<SourceViewModel>(m_sources);
            // The comparer is a shared static instance that records duplicates as a side effect of
            // Sort. It must be cleared before every sort, or a duplicate from an earlier
            // validation would still be reported.
            s_sourceConnectionComparer.Reset();
            sortedSources.Sort(s_sourceConnectionComparer);

            // Iterate through it finding duplicate connections...
            if (s_sourceConnectionComparer.HasDuplicates)
            {
                SourceViewModel prev = null;
                foreach (var next in sortedSources)
                {
                    // On the first pass prev is null, and Compare(null, source) returns -1, so
                    // dereferencing prev only happens once it holds a real source. Because the
                    // list is sorted, equal connections are adjacent. For example, three sources
                    // on the same port produce two matching neighbour pairs, and all three are
                    // marked.
                    if (s_sourceConnectionComparer.Compare(prev, next) == 0)
                    {
                        // Matched.  This is potentially a situation where logging from two sources
                        // will overlap.
                        prev.ConnectionIsUnique = false;
                        next.ConnectionIsUnique = false;
                    }
                    else
                    {
                        next.ConnectionIsUnique = true;
                    }
                    prev = next;
                }
            }
            else
            {
                // Shortcut - no duplicates - finish here...
                foreach (var source in sortedSources)
                {
                    source.ConnectionIsUnique = true;
                }
            }

            // Iterate again to set name conflicts...
            foreach (var vm in sortedSources)
            {
                // Names are compared with ==, so the match is ordinal and case-sensitive, and it
                // counts the source itself. A count of exactly 1 means no other source has the
                // same name. This is O(n²), which is acceptable for a short list.
                vm.NameIsUnique = sortedSources.Count(x => x.Name == vm.Name) == 1;
            }

            // Add the results...
            ValidationResults[s_loggingUpdateIntervalPropertyName] = loggingUpdateIntervalValidationResult;
            ValidationResults[s_toolsetClientsPortPropertyName] = toolsetClientsPortValidationResult;
            ValidationResults[s_dataAnalysisClientsPortPropertyName] = dataAnalysisClientsPortValidationResult;

            // At this point only the port and interval results decide this value. Results stored
            // in ValidationResults under other keys by other code also take part.
            bool canApply = ValidationResults.Values.All(x => x.IsValid);

            // Validate the sources - individual source validation often affects
            // the current settings object validation...
            foreach (var source in m_sources)
            {
                // Each source validates itself here, so a single invalid source blocks Apply even
                // when every page-level setting is valid.
                source.Validate();
                // If apply has passed already, then an invalid source should prevent the change being committed...
                if (!source.CanApply)
                {
                    canApply = false;
                }
            }

            CanApply = canApply;
        }

        #region Source Connection Comparer

        /// <summary>
        /// Besides ordering sources, this comparer records during a sort whether any two distinct
        /// sources share a connection.
        /// </summary>
        private sealed class SourceConnectionComparer : Comparer<SourceViewModel>
        {
            public bool HasDuplicates
            {
                get;
                private set;
            }

            public void Reset()
            {
                HasDuplicates = false;
            }

            /// <summary>
            /// Gets whether a source is reached by a network location and port.
            /// </summary>
            private static bool IsNetworkSource(SourceType sourceType)
            {
                return sourceType == SourceType.CustomEthernetRadio
                       || sourceType == SourceType.UdpEthernetRadio
                       || sourceType == SourceType.ToolsetServer;
            }

            /// <summary>
            /// Orders sources for duplicate detection. Null sorts before any source. Network sources
            /// (the Ethernet radios and the Toolset server) all sort after serial sources and are
            /// compared with each other by location, ignoring case, then by port. Serial sources
            /// are compared by port name, with case significant.
            /// </summary>
            public override int Compare(SourceViewModel x, SourceViewModel y)
            {
                int result;
                if (x == null)
                {
                    result = y == null ? 0 : -1;
                }
                else if (y == null)
                {
                    result = 1;
                }
                else if (IsNetworkSource(x.SourceType))
                {
                    if (IsNetworkSource(y.SourceType))
                    {
                        result = string.Compare(x.NetworkLocation, y.NetworkLocation, StringComparison.OrdinalIgnoreCase);
                        if (result == 0)
                        {
                            result = Comparer<int>.Default.Compare(x.NetworkPort, y.NetworkPort);
                        }
                    }
                    else
                    {
                        result = 1;
                    }
                }
                else
                {
                    if (IsNetworkSource(y.SourceType))
                    {
                        result = -1;
                    }
                    else
                    {
                        result = string.Compare(x.SerialPort, y.SerialPort, StringComparison.Ordinal);
                    }
                }

                if (result == 0)
                {
                    // A zero result between two distinct instances is what marks the list as
                    // containing duplicates. Comparing an instance with itself is not counted.
                    if (!ReferenceEquals(x, y))
                    {
                        HasDuplicates = true;
                    }
                }
                return result;
            }
        }

        #endregion

        private readonly TelemetryOptions m_telemetryOptions;
        private readonly List<SourceViewModel> m_sources = new List<SourceViewModel>();
        private bool m_isLoggingEnabled, m_updateLoggedDataAtFixedIntervals;
        private TimeSpan m_loggingUpdateInterval;
        private bool m_isTelemetryServer;
        private int m_toolsetClientsPort;
        private int m_dataAnalysisClientsPort;

        private bool m_newOutingOnOutingNumberChange;

        private bool m_isConnectedPCTelemetryEnabled;

        private static readonly PropertyChangedEventArgs s_isLoggingEnabledPropertyChangedEventArgs             = new PropertyChangedEventArgs(nameof(IsLoggingEnabled));
        private static readonly PropertyChangedEventArgs s_updateLoggedDataAtFixedIntervalsPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(UpdateLoggedDataAtFixedIntervals));
        private static readonly PropertyChangedEventArgs s_loggingUpdateIntervalPropertyChangedEventArgs         = new PropertyChangedEventArgs(nameof(LoggingUpdateInterval));
        private static readonly PropertyChangedEventArgs s_isTelemetryServerPropertyChangedEventArgs             = new PropertyChangedEventArgs(nameof(IsTelemetryServer));
        private static readonly PropertyChangedEventArgs s_toolsetClientsPortPropertyChangedEventArgs            = new PropertyChangedEventArgs(nameof(ToolsetClientsPort));
        private static readonly PropertyChangedEventArgs s_dataAnalysisClientsPortPropertyChangedEventArgs       = new PropertyChangedEventArgs(nameof(DataAnalysisClientsPort));
        private static readonly PropertyChangedEventArgs s_newOutingOnOutingNumberChangePropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(NewOutingOnOutingNumberChange));
        private static readonly PropertyChangedEventArgs s_isConnectedPCTelemetryEnabledPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(IsConnectedPCTelemetryEnabled));

        private readonly ICollectionView m_sourcesView;

        #region Commands

        /// <summary>
        /// The command invoked by the UI to add a new source.
        /// </summary>
        public ParameterlessCommand AddNewSource
        {
            get;
            private set;
        }

        private void OnAddNewSource()
        {
            // The default name is numbered against the existing names, which avoids an immediate
            // duplicate-name error for the new source.
            var defaultName = NumberedNameGenerator.Generate(Radio.DefaultSourceNamePrefix, m_sources.Select(x => x.Name));
            SourceViewModel newSource = new SourceViewModel()
            {
                Name = defaultName,
            };
            m_sources.Add(newSource);
            HookUpToSourceChanges(newSource);

            // The list is modified directly rather than through the view, so Refresh is needed
            // before the new item can be made current.
            m_sourcesView.Refresh();
            m_sourcesView.MoveCurrentTo(newSource);
        }

        /// <summary>
        /// The command invoked by the UI to remove the currently selected source, if there is one.
        /// </summary>
        public ParameterlessCommand RemoveSource
        {
            get;
            private set;
        }

        private void OnRemoveSource()
        {
            var viewModel = m_sourcesView.CurrentItem as SourceViewModel;
            // Removal only proceeds if the selected item is still in the list. Handlers are
            // detached only for an item that was actually removed.
            if (viewModel != null &&
                m_sources.Remove(viewModel))
            {
                UnHookFromSourceChanges(viewModel);
                m_sourcesView.MoveCurrentToFirst();
                m_sourcesView.Refresh();
            }
        }

        #endregion
    }
}
