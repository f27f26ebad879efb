using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// A comparison of two setups, shown in a tab of the setup section: the pairs of their nodes (from the two
    /// comparison reports), whether they differ, and the merge mode in which nodes are chosen for a merge.
    /// </summary>
    public sealed class SetupComparisonViewModel : NotifyPropertyChangedBase, ISetupComparisonViewModel, ISetupVersionMergeRulesEnforcer
    {
        private const string s_nodes = "Nodes";

        private readonly ISetupSectionViewModel m_parent;
        private readonly ISetupComparisonDialogDisplayer m_dialogDisplayer;
        private readonly ISetupComparer m_setupComparer;
        private readonly IObjectPairViewModelFactory m_objectPairFactory;
        private List<IObjectPairViewModel> m_nodePairs = new List<IObjectPairViewModel>();
        private bool m_isInMergeMode;
        private bool m_isDisposed;

        public SetupComparisonViewModel(ISetupSectionViewModel parent, ISetupVersionControl setupVersionControl, ISetupComparisonDialogDisplayer dialogDisplayer,
            ISetupComparer setupComparer, ISetupComparisonProperties sourceProperties, ISetupComparisonProperties targetProperties,
            IObjectPairViewModelFactory objectPairFactory, IChangelogDialogDisplayer changelogDialogDisplayer, IStyledMessageBoxHelper messageBoxHelper,
            ICurrentApplicationWrapper currentApplicationWrapper)
            : this(parent, setupVersionControl, dialogDisplayer, setupComparer, sourceProperties, targetProperties, objectPairFactory,
                  changelogDialogDisplayer, messageBoxHelper, currentApplicationWrapper, false)
        {
        }

        public SetupComparisonViewModel(ISetupSectionViewModel parent, ISetupVersionControl setupVersionControl, ISetupComparisonDialogDisplayer dialogDisplayer,
            ISetupComparer setupComparer, ISetupComparisonProperties sourceProperties, ISetupComparisonProperties targetProperties,
            IObjectPairViewModelFactory objectPairFactory, IChangelogDialogDisplayer changelogDialogDisplayer, IStyledMessageBoxHelper messageBoxHelper,
            ICurrentApplicationWrapper currentApplicationWrapper, bool isSingleSetup)
        {
            m_parent = parent ?? throw new ArgumentNullException(nameof(parent));
            m_dialogDisplayer = dialogDisplayer ?? throw new ArgumentNullException(nameof(dialogDisplayer));
            m_setupComparer = setupComparer ?? throw new ArgumentNullException(nameof(setupComparer));
            m_objectPairFactory = objectPairFactory ?? throw new ArgumentNullException(nameof(objectPairFactory));
            SourceProperties = sourceProperties ?? throw new ArgumentNullException(nameof(sourceProperties));
            TargetProperties = targetProperties ?? throw new ArgumentNullException(nameof(targetProperties));
            IsSingleSetup = isSingleSetup;

            Refresh = new ParameterlessCommand(OnRefresh) { IsExecuteDisabled = true };
            CreateMergeFile = new ParameterlessCommand(OnCreateMergeFile) { IsExecuteDisabled = true };
            NavigateToSource = new RequiredParameterCommand<string>(uri => m_parent.NavigateTo(uri, SourceProperties.FilePath));
            NavigateToTarget = new RequiredParameterCommand<string>(uri => m_parent.NavigateTo(uri, TargetProperties.FilePath));

            CreateNodePairs();
        }

        public IEnumerable<IObjectPairViewModel> NodePairs => m_nodePairs;

        public IEnumerable<IObjectPairViewModel> Children => m_nodePairs;

        public event EventHandler ChildrenChanged;

        public string Title => IsSingleSetup
            ? SourceProperties.Title
            : string.Format(CultureInfo.CurrentCulture, "{0} / {1}", SourceProperties.Title, TargetProperties.Title);

        public bool IsSingleSetup { get; }

        public bool HasDifferences => m_nodePairs.Any(pair => pair.State != SetupComparisonState.NoDifferences);

        public bool IsInMergeMode
        {
            get { return m_isInMergeMode; }
            set
            {
                if (m_isInMergeMode != value)
                {
                    m_isInMergeMode = value;
                    UpdateCreateMergeFile(this, EventArgs.Empty);
                    IsInMergeModeChanged?.Invoke(this, EventArgs.Empty);
                    OnPropertyChanged(nameof(IsInMergeMode));
                }
            }
        }

        public event EventHandler IsInMergeModeChanged;

        /// <summary>
        /// Gets which versions the two setups carry: manufacturer versions, user versions or none.
        /// </summary>
        public SetupVersionMergeType VersionMergeType
        {
            get
            {
                bool sourceVersioned = SourceProperties.HasVersionHistory;
                bool targetVersioned = TargetProperties.HasVersionHistory;
                if (!sourceVersioned)
                    return targetVersioned ? SetupVersionMergeType.TargetVersionOnly : SetupVersionMergeType.NoVersion;
                if (!targetVersioned)
                    return SetupVersionMergeType.NoVersion;

                bool sourceManufacturer = SourceProperties.ManufacturerVersion > 0;
                bool targetManufacturer = TargetProperties.ManufacturerVersion > 0;
                if (sourceManufacturer)
                    return targetManufacturer ? SetupVersionMergeType.SourceManufacturerTargetManufacturer : SetupVersionMergeType.SourceManufacturerTargetUser;
                return targetManufacturer ? SetupVersionMergeType.SourceUserTargetManufacturer : SetupVersionMergeType.SourceUserTargetUser;
            }
        }

        /// <summary>
        /// Gets whether the versions allow a merge: a user's changes are not merged into a setup of a manufacturer
        /// version.
        /// </summary>
        public bool AreVersionsCompatible => VersionMergeType != SetupVersionMergeType.SourceUserTargetManufacturer;

        public ISetupComparisonProperties SourceProperties { get; private set; }

        public ISetupComparisonProperties TargetProperties { get; private set; }

        public ISetupVersionMergeRulesEnforcer VersionMergeRulesEnforcer => this;

        public ParameterlessCommand Refresh { get; }

        IParameterlessCommand ISetupComparisonViewModel.Refresh => Refresh;

        /// <summary>
        /// Makes a merge file of the source setup's nodes selected for merge (in merge mode), named in a dialog.
        /// </summary>
        public ParameterlessCommand CreateMergeFile { get; }

        public IParameterCommand<string> NavigateToSource { get; }

        public IParameterCommand<string> NavigateToTarget { get; }

        /// <summary>
        /// The comparison is shown through the setup section's comparison template.
        /// </summary>
        public FrameworkElement TabContentView => null;

        public bool CanMerge(IObjectPairViewModel objectPair)
        {
            return objectPair != null && AreVersionsCompatible && objectPair.PairCanBeMerged;
        }

        /// <summary>
        /// Marks the comparison as out of date (a compared setup changed): it can be refreshed.
        /// </summary>
        public void MarkDirty()
        {
            Refresh.IsExecuteDisabled = false;
        }

        public void Dispose()
        {
            if (!m_isDisposed)
            {
                m_isDisposed = true;
                DisposeNodePairs();
            }
        }

        private IEnumerable<IObjectPairViewModel> SelectedForMerge =>
            m_nodePairs.SelectMany(pair => pair.RecursiveChildrenIncludingSelf).Where(pair => pair.IsSelectedForMerge);

        private void UpdateCreateMergeFile(object sender, EventArgs e)
        {
            CreateMergeFile.IsExecuteDisabled = !IsInMergeMode || !SelectedForMerge.Any();
        }

        private void CreateNodePairs()
        {
            m_nodePairs = m_objectPairFactory.Create(this, s_nodes, SourceProperties.ReportContent, TargetProperties.ReportContent).ToList();
            foreach (IObjectPairViewModel pair in m_nodePairs.SelectMany(pair => pair.RecursiveChildrenIncludingSelf))
            {
                pair.IsSelectedForMergeChanged += UpdateCreateMergeFile;
            }

            UpdateCreateMergeFile(this, EventArgs.Empty);
            ChildrenChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(NodePairs));
            OnPropertyChanged(nameof(HasDifferences));
        }

        private void DisposeNodePairs()
        {
            foreach (IObjectPairViewModel pair in m_nodePairs.SelectMany(pair => pair.RecursiveChildrenIncludingSelf))
            {
                pair.IsSelectedForMergeChanged -= UpdateCreateMergeFile;
            }

            foreach (IDisposable pair in m_nodePairs.OfType<IDisposable>())
            {
                pair.Dispose();
            }

            m_nodePairs = new List<IObjectPairViewModel>();
        }

        /// <summary>
        /// Shows the dialog that names the merge file and makes it from the source setup: the nodes selected are
        /// filed by their URI, to be replaced, added or removed as the target holds them.
        /// </summary>
        private void OnCreateMergeFile()
        {
            var instructions = new MergeInstructions(true);
            foreach (IObjectPairViewModel pair in SelectedForMerge)
            {
                string uri = (string)(pair.Uri.SourceValue ?? pair.Uri.TargetValue);
                Dictionary<string, List<MergeItem>> nodes = pair.State == SetupComparisonState.OnlyExistsInSource ? instructions.NodesToAdd
                    : pair.State == SetupComparisonState.OnlyExistsInTarget ? instructions.NodesToRemove
                    : instructions.NodesToReplace;
                nodes[uri] = new List<MergeItem> { new MergeItem(pair.DisplayName, uri) };
            }

            IOuterSetupViewModel source = m_parent.OpenSetup(SourceProperties.FilePath, false, true, true);
            if (source == null)
                return;
            try
            {
                m_dialogDisplayer.ShowCreateMergeFileWindow(new CreateMergeFileViewModel(source.Key, instructions, source, SetupPackage.GetChangelog(SourceProperties.FilePath)));
            }
            finally
            {
                if (!m_parent.Tabs.Contains(source))
                    source.Dispose();
            }
        }

        /// <summary>
        /// Compares the two setup files again, as they are now.
        /// </summary>
        private void OnRefresh()
        {
            IOuterSetupViewModel source = m_parent.OpenSetup(SourceProperties.FilePath, false, true, true);
            IOuterSetupViewModel target = m_parent.OpenSetup(TargetProperties.FilePath, false, true, true);
            try
            {
                if (source != null && target != null)
                {
                    m_setupComparer.GenerateComparison(source, false, target, false, out ISetupComparisonProperties sourceProperties, out ISetupComparisonProperties targetProperties);
                    SourceProperties = sourceProperties;
                    TargetProperties = targetProperties;
                    DisposeNodePairs();
                    CreateNodePairs();
                    OnPropertyChanged(nameof(Title));
                    Refresh.IsExecuteDisabled = true;
                }
            }
            finally
            {
                // Setups the user has open in a tab stay open.
                if (source != null && !m_parent.Tabs.Contains(source))
                    source.Dispose();
                if (target != null && !m_parent.Tabs.Contains(target))
                    target.Dispose();
            }
        }
    }
}
