/*
 * Wraps one LED configuration for editing: it resolves the configuration's cluster from the setup,
 * builds a prioritizing collection of pattern view models, and exposes commands to add, remove,
 * import, export and deselect patterns. Remove and export are enabled only while at least one
 * pattern is selected, and that state is recomputed on every selection change. Name changes and a
 * new current pattern in the default collection view are passed up to the owning root view model.
 * Dispose detaches the name and selection handlers and disposes the pattern collection.
 */
namespace DordaVio.Toolset.Setups.ViewModels.Leds {

    using System;
    using System.Windows.Input;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using DordaVio.Toolset.Libraries.View;
    using DordaVio.Toolset.Setups.Leds;
    using DordaVio.Toolset.ViewModels;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class ConfigurationViewModel : ViewModelBase {

        internal ConfigurationViewModel(LedConfigurationNodeRootViewModel rootViewModel, LedConfiguration configuration)
            : base(configuration) {

            m_rootViewModel = rootViewModel;

            // Reads the configuration back through the base class's SetupElement, so the cast
            // assumes the base keeps the element it was given.
            Configuration = (LedConfiguration)SetupElement;
            Configuration.NameChanged += Configuration_NameChanged;

            // Cluster has to be set before Patterns is built, because the pattern factory below
            // reads Cluster whenever it creates a PatternViewModel.
            Cluster = configuration.Setup.ResolveResource<LedCluster>(configuration.ClusterKey);

            // The first lambda makes a PatternViewModel for each LedPattern, and the second maps a
            // view model back to its pattern.
            Patterns = new CollectionViewModelWithPrioritization<LedConfiguration, LedPattern, PatternViewModel>(Configuration,
                                                                                                              Configuration.Patterns,
                                                                                                              (item, pattern) => new PatternViewModel(Cluster, pattern),
                                                                                                              viewModel => viewModel.Pattern);
            // The default view over the pattern items supplies the current-item tracking that
            // CurrentChanged reports below.
            m_patternsView = CollectionViewSource.GetDefaultView(Patterns.Items);
            Patterns.SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;

            AddPatternCommand = new ParameterlessCommand(OnAddPattern);
            RemovePatternsCommand = new ParameterlessCommand(OnRemovePatterns);
            ImportPatternsCommand = new ParameterlessCommand(OnImportPatterns);
            ExportPatternsCommand = new ParameterlessCommand(OnExportPatterns);
            ClearSelectedPatternsCommand = new ParameterlessCommand(OnClearSelectedPatterns);
            m_patternsView.CurrentChanged += m_patternsView_CurrentChanged;

            // Runs after all the commands exist, so remove and export start disabled when nothing
            // is selected.
            UpdateCommands();
        }

        protected override void Dispose(Boolean disposing) {
            
            if (disposing) {
                if (Configuration != null) {
                    Configuration.NameChanged -= Configuration_NameChanged;
                }
                if (Patterns != null) {
                    Patterns.SelectedItems.CollectionChanged -= SelectedItems_CollectionChanged;
                    Patterns.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        public LedConfiguration Configuration {
            get;
            private set;
        }

        public string ClusterName {
            get {
                return Configuration.ClusterKey.Name;
            }
        }

        public CollectionViewModelWithPrioritization<LedConfiguration, LedPattern, PatternViewModel> Patterns {
            get;
            private set;
        }

        public Boolean IsExpanded {
            get {
                return m_isExpanded;
            }
            set {
                if (value != m_isExpanded) {
                    m_isExpanded = value;
                    OnPropertyChanged(() => IsExpanded);
                }
            }
        }

        public LedCluster Cluster {
            get;
            private set;
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public System.Collections.Generic.IEnumerable<Led> Leds {
            get {
                return null;
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public ICommand ToggleModeCommand {
            get {
                return null;
            }
        }

        public ParameterlessCommand AddPatternCommand {
            get;
            private set;
        }

        private void OnAddPattern() {
            // The disabled flag is checked here as well, so a direct call cannot bypass it.
            if (!AddPatternCommand.IsExecuteDisabled) {
                // The name comes from the default prefix and the names already in the
                // configuration, and the pattern is added to the model collection rather than to
                // Patterns.
                String name = NumberedNameGenerator.Generate(LedsResources.DefaultPatternNamePrefix, Configuration.Patterns.Select(x => x.Name));
                Configuration.Patterns.Add(name);
            }
        }

        public ParameterlessCommand RemovePatternsCommand {
            get;
            private set;
        }

        private void OnRemovePatterns() {
            if (!RemovePatternsCommand.IsExecuteDisabled) {
                // ToList takes a snapshot of the selection, so removing the patterns cannot change
                // the sequence while it is being read.
                var removedPatterns = Patterns.SelectedItems.Select(vm => vm.Pattern).ToList();
                // With an empty selection, the model is not called at all.
                if (removedPatterns.Any()) {
                    Configuration.Patterns.RemovePatterns(removedPatterns);
                }
            }
        }

        public ParameterlessCommand ImportPatternsCommand {
            get;
            private set;
        }

        private void OnImportPatterns() {

            var dialog = new LibraryImportWindow(LedConfigurationNodeRootViewModel.s_libraryCategoryIds, true);
            dialog.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
            dialog.Title = LedsResources.Title_ImportLedPatternsWindow;

            // ShowDialog returns a nullable Boolean, and null counts as cancel just like false.
            if (dialog.ShowDialog().GetValueOrDefault()) {
                var binaryReaders = dialog.OpenSelectedFiles();
                Configuration.Patterns.Import(binaryReaders);
                // The readers are closed only after Import has consumed all of them.
                foreach (var binaryReader in binaryReaders) {
                    binaryReader.Close();
                }
            }
        }

        public ParameterlessCommand ExportPatternsCommand {
            get;
            private set;
        }

        private void OnExportPatterns() {

            // Opens one export dialog per selected pattern, in selection order; for example, with
            // three selected and the second dialog cancelled, only the first pattern is written.
            var selectedPatterns = Patterns.SelectedItems.Select(vm => vm.Pattern);
            foreach (var selectedPattern in selectedPatterns) {

                var dialog = new LibraryExportWindow(LedPattern.LibraryCategoryId);
                dialog.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                dialog.Title = LedsResources.Title_ExportLedPatternWindow;
                dialog.FileName = selectedPattern.Name;

                if (!dialog.ShowDialog().GetValueOrDefault()) {
                    break;
                }

                // Each writer is disposed as soon as its pattern has been exported.
                using (var binaryWriter = dialog.OpenFile()) {
                    selectedPattern.Export(binaryWriter);
                }
            }
        }

        public ParameterlessCommand ClearSelectedPatternsCommand {
            get;
            private set;
        }

        private void OnClearSelectedPatterns() {
            // Clearing raises SelectedItems_CollectionChanged, which disables remove and export
            // through UpdateCommands.
            Patterns.SelectedItems.Clear();
        }

        private void UpdateCommands() {
            // Remove and export share one flag: they are disabled exactly when the selection is
            // empty.
            Boolean disabled = !Patterns.SelectedItems.Any();
            RemovePatternsCommand.IsExecuteDisabled = disabled;
            ExportPatternsCommand.IsExecuteDisabled = disabled;
        }

        private void Configuration_NameChanged(object sender, EventArgs e) {
            // The root refreshes its view of configurations so the renamed entry is shown.
            m_rootViewModel.RefreshConfigurationsView();
        }

        private void m_patternsView_CurrentChanged(object sender, EventArgs e) {
            var vm = (PatternViewModel)m_patternsView.CurrentItem;
            // A null current item, as in an empty view, does not hook this configuration into the
            // root.
            if (vm != null) {
                m_rootViewModel.HookupConfiguration(this);
            }
        }

        private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            UpdateCommands();
        }

        private readonly ICollectionView m_patternsView;
        private readonly LedConfigurationNodeRootViewModel m_rootViewModel;
        /// <summary>
        /// Backs IsExpanded, which raises a notification only when the value actually changes.
        /// </summary>
        private Boolean m_isExpanded;
    }

}
