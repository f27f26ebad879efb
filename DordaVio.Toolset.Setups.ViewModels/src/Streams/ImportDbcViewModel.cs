#region using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Data;
using DordaVio;
using DordaVio.Dbc;
using DordaVio.Toolset;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.Setups.ViewModels.Streams.Units;
using DordaVio.Toolset.ViewModels;

#endregion using

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// Manages the import of DBC files.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class ImportDbcViewModel : ViewModelBase
    {
        #region private members

        /// <summary>
        /// The class name for logging purposes.
        /// </summary>
        private const string s_logSource = "ImportDbcViewModel";

        /// <summary>
        /// The streams view model that owns the wizard.
        /// </summary>
        private StreamsRootViewModel m_streamsViewModel;

        /// <summary>
        /// The file name.
        /// </summary>
        private string m_fileName;

        /// <summary>
        /// The direction for imported data.
        /// </summary>
        private IOStreamDirection m_direction;

        /// <summary>
        /// The stream generated during the conversion.
        /// </summary>
        private CanStream m_stream;

        /// <summary>
        /// The view wrapping the filtered list of signals.
        /// </summary>
        private readonly ListCollectionView m_signalsView;

        /// <summary>
        /// All of the nodes that transmit signals.
        /// </summary>
        private readonly List<DbcNodeViewModel> m_transmitters = new List<DbcNodeViewModel>();

        /// <summary>
        /// Indicates that the m_enabledSignals needs to be recalculated.
        /// </summary>
        private bool m_enabledSinalsDirty = true;

        /// <summary>
        /// Indicates the overall IsEnabled status across all of the signals.
        /// </summary>
        private bool? m_isEnabled;

        /// <summary>
        /// Indicates that the IsEnabled value is being updated.
        /// </summary>
        private bool m_updatingIsEnabled;

        /// <summary>
        /// The number of signals that can be imported and not recognized.
        /// </summary>
        private int m_importableSignalCount;

        /// <summary>
        /// The number of signals that are enabled.
        /// </summary>
        private int m_enabledSignalCount;

        /// <summary>
        /// Indicates whether units that have been mapped should be shown by the unrecognized
        /// units page.
        /// </summary>
        private bool m_showMappedUnits;

        /// <summary>
        /// Indicates whether units that have not been changed from their DBC value should be
        /// shown by the unrecognized units page.
        /// </summary>
        private bool m_showStandardUnits;

        /// <summary>
        /// The filter object that is used to filter the list of signals.
        /// </summary>
        private readonly NameFilter m_filter = new NameFilter();

        /// <summary>
        /// Manages unit mappings.
        /// </summary>
        private UnitManager m_unitManager;

        #endregion private members

        #region construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportDbcViewModel"/> class.
        /// </summary>
        /// <param name="streamsViewModel">The streams view model that owns the wizard.</param>
        /// <param name="node">The node hierarchy for the model.</param>
        public ImportDbcViewModel(StreamsRootViewModel streamsViewModel, StreamsNode node)
            : base(node)
        {
            if (streamsViewModel == null)
            {
                throw new ArgumentNullException("streamsViewModel");
            }

            m_streamsViewModel = streamsViewModel;
            BrowseCommand = new ParameterlessCommand(OnBrowse);
            ApplyUnitMappingToAllCommand = new ParameterCommand<DbcSignalViewModel>(OnApplyUnitMappingToAll);
            ApplyUnitMappingCommand = new ParameterCommand<DbcSignalViewModel>(OnApplyUnitMapping);
            SetDefaultUnitMappingCommand = new ParameterCommand<DbcSignalViewModel>(OnSetDefaultUnitMapping);
            ResetDefaultUnitMappingCommand = new ParameterCommand<DbcSignalViewModel>(OnResetDefaultUnitMapping);

            Signals = new ObservableCollection<DbcSignalViewModel>();

            // The default view is shared with every binding to Signals, so the grouping, sort and
            // filter set here apply wherever the collection is bound directly.
            m_signalsView = (ListCollectionView)CollectionViewSource.GetDefaultView(Signals);

            // group the signals by transmitter and message
            m_signalsView.GroupDescriptions.Add(new TransmitterGroupDescription());
            m_signalsView.GroupDescriptions.Add(new MessageGroupDescription());

            // sort the signals
            m_signalsView.CustomSort = DbcSignalComparer.Instance;

            // filter the view to only show messages that match the filter
            m_signalsView.Filter = DoesSignalPassNameFilter;

            // then create the view wrapping the signals list that is used by the unrecognized
            // units page
            var unitsView = new ListCollectionView(Signals);
            unitsView.GroupDescriptions.Add(new TransmitterGroupDescription());
            unitsView.GroupDescriptions.Add(new MessageGroupDescription());
            unitsView.CustomSort = DbcSignalComparer.Instance;
            unitsView.Filter = ShouldShowSignalOnUnrecognisedUnitsPage;
            SignalsUnitView = unitsView;

            // Subscribed before MoveCurrentToFirst so the first current item gets its handlers
            // attached and the command states are set up.
            SignalsUnitView.CurrentChanging += SignalsUnitView_CurrentChanging;
            SignalsUnitView.CurrentChanged += SignalsUnitView_CurrentChanged;
            // Signals is empty at this point, so no item becomes current; selection is set later
            // by RefreshUnrecognizedUnits.
            SignalsUnitView.MoveCurrentToFirst();

            Filter.FilterChanged += Filter_FilterChanged;
            ParseWarnings = new ObservableCollection<string>();
            ParseErrors = new ObservableCollection<string>();
            ConversionResults = new ObservableCollection<string>();

            m_unitManager = new UnitManager();
        }

        #endregion construction

        #region ViewModelBase overrides

        /// <summary>
        /// Release managed resources when <see cref="ViewModelBase.Dispose()"/> is called.
        /// </summary>
        /// <param name="disposing">If <c>true</c> dispose of managed resources.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // release our unit manager class.
            if (disposing && m_unitManager != null)
            {
                // The manager is only dropped, not disposed; any unit command run after Dispose
                // would throw on the null reference.
                m_unitManager = null;
            }
        }

        #endregion ViewModelBase overrides

        #region public properties

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        /// <value>The file name.</value>
        public string FileName
        {
            get
            {
                return m_fileName;
            }

            set
            {
                // Changing the file does not reset earlier parse results; they stay until Parse or
                // Cancel runs.
                if (value != m_fileName)
                {
                    m_fileName = value;
                    OnPropertyChanged(() => FileName);
                }
            }
        }

        /// <summary>
        /// Gets or sets the direction for imported data.
        /// </summary>
        /// <value>The direction.</value>
        public IOStreamDirection Direction
        {
            get
            {
                return m_direction;
            }

            set
            {
                if (value != m_direction)
                {
                    m_direction = value;
                    OnPropertyChanged(() => Direction);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether long signal names (including message and
        /// transmitter names) should be used.
        /// </summary>
        /// <value>
        /// <see langword="true">To add message and transmitter names to signal names; otherwise,
        /// <see langword="false">.</see></see>
        /// </value>
        public static bool UseFullSignalNames
        {
            get
            {
                return Settings.Default.UseFullSignalNames;
            }

            set
            {
                if (value != Settings.Default.UseFullSignalNames)
                {
                    Settings.Default.UseFullSignalNames = value;
                    // This is a static, user-wide setting, saved at once and shared by every
                    // instance of the wizard.
                    Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Gets the parsing warnings.
        /// </summary>
        /// <value>The parsing warnings.</value>
        public ObservableCollection<string> ParseWarnings
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the parsing errors.
        /// </summary>
        /// <value>The parsing errors.</value>
        public ObservableCollection<string> ParseErrors
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the DBC file object created by the parser.
        /// </summary>
        /// <value>The DBC file.</value>
        public DbcFile File
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the list of signals that were parsed.
        /// </summary>
        /// <value>The list of signals.</value>
        public ObservableCollection<DbcSignalViewModel> Signals
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a class that manages filtering the list of signals.
        /// </summary>
        /// <value>The filter.</value>
        public NameFilter Filter
        {
            get
            {
                return m_filter;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Enabled flag for all of the transmitters.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if all importable signals are enabled, <see langword="false"/> if none
        /// are enabled; otherwise, <see langword="null"/>.
        /// </value>
        public bool? IsEnabled
        {
            get
            {
                UpdateEnabledSignals();
                return m_isEnabled;
            }

            set
            {
                if (value != m_isEnabled)
                {
                    // While set, MarkEnabledSignalsDirty ignores the IsEnabledChanged events
                    // raised by every signal as each transmitter is toggled, so a bulk change
                    // fires one notification at the end instead of one per signal.
                    m_updatingIsEnabled = true;
                    m_isEnabled = value;
                    foreach (DbcNodeViewModel transmitter in m_transmitters)
                    {
                        transmitter.IsEnabled = value;
                    }

                    // Cleared before MarkEnabledSignalsDirty is called, otherwise that call would
                    // be swallowed too and the cached count would stay stale.
                    m_updatingIsEnabled = false;

                    // Forces a recount because the value just stored may not match what the
                    // signals report; for example setting null still leaves each signal with a
                    // concrete state.
                    MarkEnabledSignalsDirty();
                }
            }
        }

        /// <summary>
        /// Gets the number of enabled signals.
        /// </summary>
        /// <value>The number signals that are enabled.</value>
        public int EnabledSignalCount
        {
            get
            {
                UpdateEnabledSignals();
                return m_enabledSignalCount;
            }
        }

        /// <summary>
        /// Gets the collection view of signals suitable for displaying on the
        /// unrecognized units page.
        /// </summary>
        /// <value>The collection view on signals with unrecognized units.</value>
        public ICollectionView SignalsUnitView
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether it is valid to click the <c>Generate Stream</c>
        /// button.
        /// </summary>
        /// <value>
        /// <see langword="true">If a file is loaded which can be turned into a stream; otherwise,
        /// <see langword="false">.</see></see>
        /// </value>
        public bool CanGenerateStream
        {
            get
            {
                return File != null;
            }
        }

        /// <summary>
        /// Gets the messages generated during the generation phase.
        /// </summary>
        /// <value>The conversion results.</value>
        public ObservableCollection<string> ConversionResults
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the generated stream can be added.
        /// </summary>
        /// <value>
        /// <see langword="true">If the generated stream can be added; otherwise,
        /// <see langword="false">.</see></see>
        /// </value>
        public bool CanAddStream
        {
            get
            {
                return m_stream != null;
            }
        }

        public bool ShowMappedUnits
        {
            get
            {
                return m_showMappedUnits;
            }
            set
            {
                if (m_showMappedUnits != value)
                {
                    m_showMappedUnits = value;
                    OnPropertyChanged(() => ShowMappedUnits);

                    RefreshUnrecognizedUnits();
                }
            }
        }

        public bool ShowStandardUnits
        {
            get
            {
                return m_showStandardUnits;
            }
            set
            {
                if (m_showStandardUnits != value)
                {
                    m_showStandardUnits = value;
                    OnPropertyChanged(() => ShowStandardUnits);

                    RefreshUnrecognizedUnits();
                }
            }
        }

        #endregion public properties

        #region public commands

        /// <summary>
        /// Gets a command to launch a file dialog.
        /// </summary>
        /// <value>The browse command.</value>
        public ParameterlessCommand BrowseCommand
        {
            get;
            private set;
        }

        #endregion public commands

        #region command handlers

        /// <summary>
        /// Called when the <see cref="BrowseCommand"/> executes. Opens the file dialog and sets
        /// the <see cref="FileName"/>.
        /// </summary>
        protected virtual void OnBrowse()
        {
            using (var browse = new System.Windows.Forms.OpenFileDialog())
            {
                // make sure the default suffix is set
                browse.AddExtension = true;

                // a filter to make finding the files easier
                browse.Filter = StreamsResources.FileFilter_DbcFiles;

                if (browse.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    FileName = browse.FileName;
                }
            }
        }

        #region unrecognized units commands

        /// <summary>
        /// Gets a command to apply the unit mapping to the <see cref="DbcSignalViewModel"/>.
        /// </summary>
        /// <value>The apply unit mapping command.</value>
        public ParameterCommand<DbcSignalViewModel> ApplyUnitMappingCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Called when the <see cref="ApplyUnitMappingCommand"/> executes. Applies the unit mapping of the
        /// supplied signal to just that signal.
        /// </summary>
        /// <param name="source">The source of the unit mapping.</param>
        protected virtual void OnApplyUnitMapping(DbcSignalViewModel source)
        {
            if (source != null)
            {
                // apply the unit mapping to just the specified signal
                source.ApplyUnitMapping();

                // Mapping changes can alter UnitMappingType, which decides whether a signal passes
                // the units page filter.
                RefreshUnrecognizedUnits();
            }
        }

        /// <summary>
        /// Gets a command to apply the unit mapping to the <see cref="DbcSignalViewModel"/>.
        /// </summary>
        /// <value>The apply unit mapping command.</value>
        public ParameterCommand<DbcSignalViewModel> ApplyUnitMappingToAllCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Called when the <see cref="ApplyUnitMappingToAllCommand"/> executes. Applies the unit mapping of
        /// the supplied signal to all signals with the same unit.
        /// </summary>
        /// <param name="source">The source of the unit mapping.</param>
        protected virtual void OnApplyUnitMappingToAll(DbcSignalViewModel source)
        {
            if (source != null)
            {
                // apply the unit mapping to all signals with the same unit
                var mapping = source.UnitMapping;
                // Only signals visible on the units page are changed, so disabled or filtered-out
                // signals sharing the unit keep their mapping.
                foreach (var signal in SignalsUnitView.Cast<DbcSignalViewModel>().Where(vm => vm.Signal.UnitString == mapping.UnitString))
                {
                    signal.ApplyUnitMapping(mapping);
                }

                RefreshUnrecognizedUnits();
            }
        }

        /// <summary>
        /// Gets a command to set the default unit mapping to the <see cref="DbcSignalViewModel"/>.
        /// </summary>
        /// <value>The set default unit mapping command.</value>
        public ParameterCommand<DbcSignalViewModel> SetDefaultUnitMappingCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Called when the <see cref="SetDefaultUnitMappingCommand"/> executes. Sets the current unit
        /// mapping to the default unit mapping and applies the unit mapping to all signals with the
        /// same unit.
        /// </summary>
        /// <param name="source">The source of the default unit mapping.</param>
        protected virtual void OnSetDefaultUnitMapping(DbcSignalViewModel source)
        {
            if (source != null)
            {
                // set the default unit mapping
                var mapping = source.UnitMapping;
                // Stores the mapping as the default for its unit string, and it is passed to view
                // models created on later parses through the shared unit manager.
                m_unitManager.Store(mapping);

                // apply the unit mapping to all signals with the same unit
                foreach (var signal in SignalsUnitView.Cast<DbcSignalViewModel>().Where(vm => vm.Signal.UnitString == mapping.UnitString))
                {
                    signal.ApplyUnitMapping(mapping);
                }

                RefreshUnrecognizedUnits();
            }
        }

        /// <summary>
        /// Gets a command to reset the default unit mapping to a <see cref="DbcSignalViewModel"/>.
        /// </summary>
        /// <value>The set default unit mapping command.</value>
        public ParameterCommand<DbcSignalViewModel> ResetDefaultUnitMappingCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Called when the <see cref="ResetDefaultUnitMappingCommand"/> executes. Reset the default
        /// unit mapping to <see langword="null"/> so the default is to create new units.
        /// </summary>
        /// <param name="source">The source of the default unit mapping.</param>
        protected virtual void OnResetDefaultUnitMapping(DbcSignalViewModel source)
        {
            if (source != null)
            {
                // set the default unit mapping to null - this removes the item from the unit manager
                var unitString = source.Signal.UnitString;
                // Removal is keyed by the signal's raw unit string, which the ApplyToAll and
                // SetDefault commands also use to match signals.
                m_unitManager.Remove(unitString);

                // and reset any other signals using that unit (they should all have the same
                // unit mapping but who knows)
                foreach (var signal in SignalsUnitView.Cast<DbcSignalViewModel>().Where(vm => vm.Signal.UnitString == unitString))
                {
                    signal.RevertUnitMapping();
                }

                RefreshUnrecognizedUnits();
            }
        }

        #endregion unrecognized units commands

        #endregion command handlers

        #region public methods

        /// <summary>
        /// Parses the <see cref="FileName"/>. If successful, the UI will display a list of
        /// messages and signals to import.
        /// </summary>
        public void Parse()
        {
            // Clears the previous file, signals, messages and generated stream first, so a failed
            // parse leaves File null and CanGenerateStream false instead of showing stale data.
            ResetParseResults();

            // capture warnings from the parser
            var warnings = new List<string>();
            var errors = new List<string>();

            using (new OverrideCursor(Cursors.Wait))
            {
                // parse the FileName and place the results in File
                try
                {
                    // File is assigned only when Parse returns; if it throws, File keeps the null
                    // set by ResetParseResults.
                    File = DbcParser.Parse(FileName, warningMessage => warnings.Add(warningMessage));
                }
                catch (DbcParseException e)
                {
                    // Parse errors are only listed on the page, while IO and access failures below
                    // are also logged and reported through a message box.
                    errors.Add(e.Message);
                }
                catch (IOException e)
                {
                    errors.Add(e.Message);

                    FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, e, "parsing DBC file");
                }
                catch (UnauthorizedAccessException e)
                {
                    errors.Add(e.Message);

                    FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, e, "parsing DBC file");
                }

                if (warnings.Any())
                {
                    // update the parse warnings
                    ParseWarnings.AddRange(warnings);
                }

                if (errors.Any())
                {
                    // update the parse errors
                    ParseErrors.AddRange(errors);
                }

                // CreateViewModels dereferences File, so it is skipped when parsing failed.
                if (File != null)
                {
                    // parsing file was successful so create the list of messages
                    CreateViewModels();
                }
            }

            // Raised outside the wait cursor scope, after File has reached its final state for
            // this parse.
            OnPropertyChanged(() => CanGenerateStream);
        }

        /// <summary>
        /// Create the view models.
        /// </summary>
        private void CreateViewModels()
        {
            // clear all nodes
            m_transmitters.Clear();

            // get all nodes that transmit signals
            IEnumerable<string> transmitters =
                from m in File.Messages.Values.Distinct(MessageTransmitterEqualityComparer.Instance)
                select m.TransmitterNodeName;
            foreach (string transmitter in transmitters)
            {
                // create the view model
                var viewModel = new DbcNodeViewModel(File, transmitter, Direction, m_unitManager);
                m_transmitters.Add(viewModel);

                // add all of the signals for this node to the local list
                foreach (var message in viewModel.Messages)
                {
                    Signals.AddRange(message.Signals);
                }
            }

            // Reset before counting because Parse can run several times; ResetParseResults clears
            // Signals but not this counter.
            m_importableSignalCount = 0;
            foreach (var signal in Signals.Where(s => s.CanImport))
            {
                // Only importable signals are subscribed, matching the signals counted in
                // m_importableSignalCount and in UpdateEnabledSignals.
                signal.IsEnabledChanged += (s, e) => MarkEnabledSignalsDirty();
                ++m_importableSignalCount;
            }

            // Raises IsEnabled and EnabledSignalCount so bindings recount against the new signal
            // list.
            MarkEnabledSignalsDirty();
        }

        /// <summary>
        /// Resets the parse results.
        /// </summary>
        public void ResetParseResults()
        {
            File = null;
            m_stream = null;
            Signals.Clear();
            m_transmitters.Clear();
            ParseWarnings.Clear();
            ParseErrors.Clear();
            ConversionResults.Clear();
            OnPropertyChanged(() => CanGenerateStream);
            OnPropertyChanged(() => CanAddStream);
        }

        /// <summary>
        /// Refreshes the unrecognized units view.
        /// </summary>
        public void RefreshUnrecognizedUnits()
        {
            // Captured before Refresh because filtering may drop the current item; when that
            // happens, the next visible item becomes current.
            var currentItem = SignalsUnitView.CurrentItem as DbcSignalViewModel;
            SignalsUnitView.Refresh();

            // reset current to the original item if present, otherwise the first item in the view
            if ((currentItem != null) && SignalsUnitView.Contains(currentItem))
            {
                SignalsUnitView.MoveCurrentTo(currentItem);
            }
            else
            {
                SignalsUnitView.MoveCurrentToFirst();
            }
        }

        /// <summary>
        /// Called when the user clicks the <c>Generate Stream</c> button. The selected
        /// messages and signals are converted into a <see cref="CanStream"/> object.
        /// </summary>
        public void GenerateStream()
        {
            ConversionResults.Clear();

            if (File != null)
            {
                // generate the stream
                string streamName = Path.GetFileNameWithoutExtension(FileName);
                string catalogComment = string.Format(
                    CultureInfo.CurrentCulture, StreamsResources.Format_GeneratedFromX, FileName);

                // apply any unit mappings the user has requested
                foreach (var signal in Signals)
                {
                    signal.ApplyUnitMappingToSignal();
                }

                var settings =
                    new CanStreamDbcConverterSettings(m_direction, ImportDbcViewModel.UseFullSignalNames);

                // Replaces any stream generated earlier; Finish adds only the most recent one.
                m_stream = CanStreamDbcConverter.FromDbc(File, streamName, catalogComment, settings);
                ConversionResults.Add(string.Format(
                                          CultureInfo.CurrentCulture,
                                          StreamsResources.Result_ConversionSuccessContainingXPackets,
                                          m_stream.Packets.Count));
            }
            else
            {
                // Reached when no file parsed successfully; m_stream keeps whatever it held
                // before.
                ConversionResults.Add(StreamsResources.Result_ConversionFailure);
            }

            OnPropertyChanged(() => CanAddStream);
        }

        /// <summary>
        /// Called when the user clicks <c>Cancel</c>.
        /// </summary>
        public void Cancel()
        {
            ResetParseResults();
            // Clearing the results first means the next time the wizard opens it starts empty.
            m_streamsViewModel.DbcImportWizardVisible = false;
        }

        /// <summary>
        /// Called when the user clicks <c>Finish</c>.
        /// </summary>
        public void Finish()
        {
            // add the stream to the node
            if (m_stream != null)
            {
                // Cleared after being added so that a second Finish cannot add the same stream
                // twice.
                m_streamsViewModel.Node.Streams.Add(m_stream);
                m_stream = null;
            }

            m_streamsViewModel.DbcImportWizardVisible = false;
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Marks the cached enabled signals as dirty so they'll be recalculated next time they're used.
        /// </summary>
        private void MarkEnabledSignalsDirty()
        {
            // we don't want this message to be fired while we're updating the transmitters anyway
            if (!m_updatingIsEnabled)
            {
                m_enabledSinalsDirty = true;
                OnPropertyChanged(() => IsEnabled);
                OnPropertyChanged(() => EnabledSignalCount);
            }
        }

        /// <summary>
        /// Updates the m_isEnabled and m_enabledSignals members if they're dirty.
        /// </summary>
        private void UpdateEnabledSignals()
        {
            // don't recalcuate unless necessary
            if (m_enabledSinalsDirty)
            {
                // count the number of signals that are enabled
                m_enabledSignalCount = Signals.Count(s => s.CanImport && s.IsEnabled);

                // if none are enabled the value is false - if all are enabled it is true
                // otherwise it is null
                bool? isEnabled = false;

                if (m_enabledSignalCount > 0)
                {
                    // Tri-state result: with 10 importable signals, 0 enabled gives false, 10
                    // gives true and 4 gives null. The total comes from CreateViewModels, so it
                    // must be recounted whenever Signals is rebuilt.
                    isEnabled = m_enabledSignalCount == m_importableSignalCount ? (bool?)true : null;
                }

                m_isEnabled = isEnabled;
                m_enabledSinalsDirty = false;
            }
        }

        /// <summary>
        /// Called when the filter text changes and refreshes the list of signals to display.
        /// </summary>
        private void Filter_FilterChanged(object sender, EventArgs e)
        {
            // Both views depend on the name filter, because the units page filter calls
            // DoesSignalPassNameFilter.
            m_signalsView.Refresh();
            SignalsUnitView.Refresh();
        }

        /// <summary>
        /// Determines whether a value in the signals list passes the filter.
        /// </summary>
        /// <param name="item">Item to test the filter with.</param>
        /// <returns>
        /// <see langword="true">If the item passes the filter, otherwise <see langword="false">.</see></see>
        /// </returns>
        private bool DoesSignalPassNameFilter(object item)
        {
            var pass = false;
            var signalVM = item as DbcSignalViewModel;
            var signalName = signalVM == null ? null : signalVM.Signal.Name;
            // Signals with a null or empty name never pass, so they are hidden from both views.
            if (!string.IsNullOrEmpty(signalName))
            {
                pass = Filter.IsMatch(signalName);
            }

            return pass;
        }

        /// <summary>
        /// Determines whether this object should be shown on the unrecognized units page.
        /// </summary>
        /// <param name="item">The object to examine.</param>
        /// <returns>
        /// <see langword="true"/> if this signal should be shown on the unrecognized units page
        /// - otherwise, <see langword="false"/>.
        /// </returns>
        private bool ShouldShowSignalOnUnrecognisedUnitsPage(object item)
        {
            bool retVal = false;
            var signalVM = item as DbcSignalViewModel;
            if (signalVM != null)
            {
                // Disabled signals are never shown on the units page, whatever their mapping type.
                if (signalVM.IsEnabled && DoesSignalPassNameFilter(item))
                {
                    switch (signalVM.UnitMappingType)
                    {
                        // Empty and Standard need no mapping, so they are shown only on request;
                        // None still needs a decision and is always shown; Custom and Default are
                        // already mapped.
                        case UnitMappingType.Empty:
                        case UnitMappingType.Standard:
                            retVal = ShowStandardUnits;
                            break;
                        case UnitMappingType.None:
                            retVal = true;
                            break;
                        case UnitMappingType.Custom:
                        case UnitMappingType.Default:
                            retVal = ShowMappedUnits;
                            break;
                        default:
                            // Any new UnitMappingType value must be handled both here and in
                            // UpdateUnitCommands, or showing the page will throw.
                            throw new UnexpectedEnumValueException(
                                "signalVM.UnitMappingType",
                                (int)signalVM.UnitMappingType,
                                typeof(UnitMappingType));
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Called before the SignalsUnitView.CurrentItem has changed to enable us to
        /// unsubscribe to its PropertyChanged message.
        /// </summary>
        /// <param name="sender">The object that fired this event.</param>
        /// <param name="e">Event arguments.</param>
        private void SignalsUnitView_CurrentChanging(
            object sender, System.ComponentModel.CurrentChangingEventArgs e)
        {
            // The outgoing item is read while it is still current, which is why this is done in
            // CurrentChanging and not in CurrentChanged.
            var currentSignal = SignalsUnitView.CurrentItem as DbcSignalViewModel;
            if (currentSignal != null)
            {
                // Detaching here keeps command state tied to the current signal only and stops
                // events from signals that are no longer selected.
                currentSignal.HasUnappliedChangesChanged -= new EventHandler(signal_HasUnsavedChangedChanged);
                currentSignal.UnitMappingTypeChanged -= new EventHandler(signal_UnitMappingTypeChanged);
            }
        }

        /// <summary>
        /// Called after the SignalsUnitView.CurrentItem has changed to enable us to
        /// subscribe to its PropertyChanged message.
        /// </summary>
        /// <param name="sender">The object that fired this event.</param>
        /// <param name="e">Event arguments.</param>
        private void SignalsUnitView_CurrentChanged(object sender, EventArgs e)
        {
            var newSelection = SignalsUnitView.CurrentItem as DbcSignalViewModel;
            if (newSelection != null)
            {
                newSelection.HasUnappliedChangesChanged += new EventHandler(signal_HasUnsavedChangedChanged);
                newSelection.UnitMappingTypeChanged += new EventHandler(signal_UnitMappingTypeChanged);

                // Nothing resets the command states when nothing is current, so they keep the last
                // signal's values.
                UpdateUnitCommands();
            }
        }

        /// <summary>
        /// Called when a Signal view model changes its HasUnsavedChanges flag.
        /// </summary>
        /// <param name="sender">The object that fired this event.</param>
        /// <param name="e">Event arguments.</param>
        private void signal_HasUnsavedChangedChanged(object sender, EventArgs e)
        {
            UpdateUnitCommands();
        }

        /// <summary>
        /// Called when a Signal view model changes its UnitMappingType flag.
        /// </summary>
        /// <param name="sender">The object that fired this event.</param>
        /// <param name="e">Event arguments.</param>
        private void signal_UnitMappingTypeChanged(object sender, EventArgs e)
        {
            UpdateUnitCommands();
        }

        /// <summary>
        /// Ensures the unit commands are in the correct state.
        /// </summary>
        private void UpdateUnitCommands()
        {
            var signal = SignalsUnitView.CurrentItem as DbcSignalViewModel;

            if (signal != null)
            {
                switch (signal.UnitMappingType)
                {
                    case UnitMappingType.Empty:
                    case UnitMappingType.Standard:
                        // apply command is disabled because the unit already has this mapping
                        // apply to all command is disabled because the unit has not been changed
                        // set default command is disabled because definition cannot be changed
                        // reset default command is disabled because definition cannot be changed
                        ApplyUnitMappingCommand.IsExecuteDisabled = true;
                        ApplyUnitMappingToAllCommand.IsExecuteDisabled = true;
                        SetDefaultUnitMappingCommand.IsExecuteDisabled = true;
                        ResetDefaultUnitMappingCommand.IsExecuteDisabled = true;
                        break;
                    case UnitMappingType.None:
                        // apply command is enabled because a unit selection has been made
                        // apply to all command is enabled because a unit selection has been made
                        // set default command is enabled because changing unit definition is ok
                        // reset default command is disabled because none is default
                        ApplyUnitMappingCommand.IsExecuteDisabled = false;
                        ApplyUnitMappingToAllCommand.IsExecuteDisabled = false;
                        SetDefaultUnitMappingCommand.IsExecuteDisabled = false;
                        ResetDefaultUnitMappingCommand.IsExecuteDisabled = true;
                        break;
                    case UnitMappingType.Custom:
                        // apply command is enabled when there are unapplied changes
                        // apply to all command is enabled because a unit selection has been made
                        // set default command is enabled because changing unit definition is ok
                        // reset default command is disabled because currently only custom is defined
                        ApplyUnitMappingCommand.IsExecuteDisabled = !signal.HasUnappliedChanges;
                        ApplyUnitMappingToAllCommand.IsExecuteDisabled = false;
                        SetDefaultUnitMappingCommand.IsExecuteDisabled = false;
                        ResetDefaultUnitMappingCommand.IsExecuteDisabled = true;
                        break;
                    case UnitMappingType.Default:
                        // apply command is enabled when there are unapplied changes
                        // apply to all command is enabled because a unit selection has been made
                        // set default command is enabled when there are unapplied changes
                        // reset default command is enabled because a default is defined
                        ApplyUnitMappingCommand.IsExecuteDisabled = !signal.HasUnappliedChanges;
                        ApplyUnitMappingToAllCommand.IsExecuteDisabled = false;
                        SetDefaultUnitMappingCommand.IsExecuteDisabled = !signal.HasUnappliedChanges;
                        ResetDefaultUnitMappingCommand.IsExecuteDisabled = false;
                        break;
                    default:
                        throw new UnexpectedEnumValueException(
                            "signal.UnitMappingType", (int)signal.UnitMappingType, typeof(UnitMappingType));
                }
            }
        }

        #endregion private methods

        #region private classes

        /// <summary>
        /// Group description based on the transmitter of a Signal. Used by the ListCollectionView
        /// to help categorize the list of signals.
        /// </summary>
        private class TransmitterGroupDescription : GroupDescription
        {
            /// <inheritdoc/>
            public override object GroupNameFromItem(object item, int level, CultureInfo culture)
            {
                var signal = item as DbcSignalViewModel;
                if (signal == null)
                {
                    return null;
                }

                // Signals are grouped first by transmitter, then by message through the second
                // description.
                return signal.Message.Transmitter;
            }
        }

        /// <summary>
        /// Group description based on the message of a Signal. Used by the ListCollectionView
        /// to help categorize the list of signals.
        /// </summary>
        private class MessageGroupDescription : GroupDescription
        {
            /// <inheritdoc/>
            public override object GroupNameFromItem(object item, int level, CultureInfo culture)
            {
                var signal = item as DbcSignalViewModel;
                if (signal == null)
                {
                    return null;
                }

                return signal.Message;
            }
        }

        /// <summary>
        /// Supports comparisons between messages based on their transmitter.
        /// </summary>
        private class MessageTransmitterEqualityComparer : IEqualityComparer<Message>
        {
            /// <summary>
            /// A global instance of this comparer.
            /// </summary>
            internal static readonly MessageTransmitterEqualityComparer Instance = new MessageTransmitterEqualityComparer();

            #region IEqualityComparer<Message> Members

            /// <inheritdoc/>
            public bool Equals(Message x, Message y)
            {
                bool retVal;
                if (ReferenceEquals(x, y))
                {
                    retVal = true;
                }
                else if (x == null || y == null)
                {
                    retVal = false;
                }
                else
                {
                    // Distinct groups messages by transmitter name with culture-sensitive
                    // equality, yet GetHashCode below uses the ordinal string hash; the two agree
                    // only while culture comparison treats the names exactly as ordinal comparison
                    // does, otherwise equal names can land in different hash buckets and a
                    // transmitter appears twice.
                    retVal = x.TransmitterNodeName.Equals(y.TransmitterNodeName, StringComparison.CurrentCulture);
                }

                return retVal;
            }

            /// <inheritdoc/>
            public int GetHashCode(Message obj)
            {
                if (obj == null)
                {
                    throw new ArgumentNullException("obj");
                }

                // Must stay consistent with Equals above, since Distinct relies on equal items
                // producing equal hash codes.
                return obj.TransmitterNodeName.GetHashCode();
            }

            #endregion IEqualityComparer<Message> Members
        }

        #endregion private classes
    }
}
