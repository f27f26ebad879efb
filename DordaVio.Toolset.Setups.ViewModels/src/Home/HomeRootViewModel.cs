/*
 * Backs the home view of a setup. From any element it finds the enclosing RootFolder, builds one
 * summary view model for each direct child, sorted by name, and exposes them through a filtered
 * collection view that hides Hidden and Locked nodes. It subscribes to each child's
 * VisibilityChanged event so that the view is re-filtered and NodesVisibility is raised again;
 * Dispose removes those handlers. Device name and version strings come from the current
 * MetadataContext, and navigation requests go to the injected service.
 */
using System.Globalization;

namespace DordaVio.Toolset.Setups.ViewModels.Home
{
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.ViewModels;
    using Setups;
    using Controls;
    using Diagnostics;
    using ViewModels;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;

    [DefaultView(typeof (HomeView))]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class HomeRootViewModel : ViewModelBase, IRootViewModel
    {
        /// <summary>
        /// One cached args instance, reused for every NodesVisibility notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_nodesVisibility = new PropertyChangedEventArgs(nameof(HomeRootViewModel.NodesVisibility));

        #region Constructors

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "navigator")]
        public HomeRootViewModel(INavigationService navigator, SetupElement element)
            : base(element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            m_navigationService = navigator;

            // First throws InvalidOperationException when no RootFolder is among the returned
            // ancestors, so the element must lie under one.
            Node = (RootFolder)element.GetAncestors(true).First(x => x is RootFolder);
            var orderedNodes = Node.Contents.OrderBy(node => node.Name);
            // The summary list is built only once; later the view filters it but never reads
            // Node.Contents again.
            m_nodes = orderedNodes.Select(node => new SetupNodeSummaryViewModel(node, m_navigationService)).ToList();
            m_nodesView = CollectionViewSource.GetDefaultView(m_nodes);
            // The filter runs again on each Refresh call in node_VisibilityChanged.
            m_nodesView.Filter = vm => IsNodeVisible(vm as SetupNodeSummaryViewModel);

            foreach (var node in Node.Contents)
            {
                node.VisibilityChanged += node_VisibilityChanged;
            }

            NavigateToElement = new ParameterCommand<SetupElement>(OnNavigateToElement) {IsExecuteDisabled = false};

            MetadataKey key = MetadataContext.Current.Key;
            Version version = key.AssemblyVersion;
            DeviceMetadataVersion = VersionInfoHelper.FormatFullVersionNumber(version.Major, version.Minor, version.Build, version.Revision);
            MinimumToolsetVersion = MetadataContext.Current.MinimumToolsetVersion.ToString(2);
        }

        #endregion

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Detaches from the same Node.Contents that the constructor subscribed to, so the
                // nodes stop holding references to this view model.
                foreach (var node in Node.Contents)
                {
                    node.VisibilityChanged -= node_VisibilityChanged;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Every state maps to this same instance.
        /// </summary>
        public Object GetViewModelForState(Object state)
        {
            return this;
        }

        public void GetViewModelForSubElement(SetupElement element, out Object viewModel, out String label)
        {
            viewModel = this;
            label = Node.Name;
        }

        /// <summary>
        /// Editable and ReadOnly nodes pass the filter, and Hidden and Locked nodes are dropped;
        /// any other enum value throws while the view filters.
        /// </summary>
        private static Boolean IsNodeVisible(SetupNodeSummaryViewModel vm)
        {
            switch (vm.Node.Visibility)
            {
                case SetupNodeVisibility.Editable:
                case SetupNodeVisibility.ReadOnly:
                    return true;
                case SetupNodeVisibility.Hidden:
                case SetupNodeVisibility.Locked:
                    return false;
                default:
                    throw new UnexpectedEnumValueException(nameof(vm.Node.Visibility), (Int32)vm.Node.Visibility, typeof(SetupNodeVisibility));
            }
        }

        public Boolean IsEditable { get { return Node.Visibility == SetupNodeVisibility.Editable; } }

        public RootFolder Node { get; private set; }

        /// <summary>
        /// IsEmpty reflects the filtered view, so the list collapses when every node is Hidden or
        /// Locked.
        /// </summary>
        public Visibility NodesVisibility { get { return m_nodesView.IsEmpty ? Visibility.Collapsed : Visibility.Visible; } }

        public String DeviceName
        {
            get
            {
                // For the null variant, the metafile name is joined with the null-variant name by
                // a space; otherwise only the variant name is shown.
                return (Node.Setup.VariantName == VariantPackage.NullVariantName) ? String.Format(CultureInfo.CurrentCulture, "{0} {1}", MetadataContext.Current.Key.MetafileName, VariantPackage.NullVariantName) : Node.Setup.VariantName;
            }
        }

        public IEnumerable<SetupNodeSummaryViewModel> Nodes { get { return m_nodes; } }

        public String DeviceMetadataVersion { get; private set; }

        public String MinimumToolsetVersion { get; private set; }

        private void node_VisibilityChanged(Object sender, EventArgs e)
        {
            m_nodesView.Refresh();
            // Refreshing first means that NodesVisibility reads IsEmpty from the newly filtered
            // view.
            OnPropertyChanged(s_nodesVisibility);
        }

        public IParameterCommand<SetupElement> NavigateToElement { get; private set; }
        private void OnNavigateToElement(SetupElement element)
        {
            m_navigationService.NavigateTo(element);
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        [Conditional("DEBUG")]
        private void InitializeDebugViewModel()
        {
        }

        private readonly INavigationService m_navigationService;
        private readonly List<SetupNodeSummaryViewModel> m_nodes;
        private ICollectionView m_nodesView;
    }
}
