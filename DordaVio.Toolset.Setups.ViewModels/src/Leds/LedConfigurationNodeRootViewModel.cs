namespace DordaVio.Toolset.Setups.ViewModels.Leds
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Data;
    using DordaVio.Toolset.Setups.Leds;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// Root view model of the <see cref="LedConfigurationNode"/>: its LED configurations, one per cluster, each with
    /// its patterns; one configuration at a time is the active one (where a pattern was last made current), and new
    /// configurations are added for a cluster chosen in <see cref="AddConfiguration"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [DefaultView(typeof(LedConfigurationNodeView))]
    public sealed class LedConfigurationNodeRootViewModel : ViewModelBase, IRootViewModel
    {
        /// <summary>
        /// The library categories that LED patterns are imported from.
        /// </summary>
        internal static readonly Guid[] s_libraryCategoryIds = { LedPattern.LibraryCategoryId };

        private static readonly PropertyChangedEventArgs s_activeConfigurationChangedArgs = new PropertyChangedEventArgs(nameof(ActiveConfiguration));

        private readonly ICollectionView m_configurationsView;
        private ConfigurationViewModel m_activeConfiguration;

        static LedConfigurationNodeRootViewModel()
        {
            // The pattern library category is registered before any import or export window asks for it.
            SetupElementFactory<LedPattern>.RegisterLibraryCategories();
        }

        public LedConfigurationNodeRootViewModel(ISetupNavigator navigator, SetupElement element)
            : base(element.GetAncestors(true).OfType<LedConfigurationNode>().First())
        {
            if (navigator == null)
            {
                throw new ArgumentNullException(nameof(navigator));
            }

            Node = (LedConfigurationNode)SetupElement;
            Configurations = new CollectionViewModel<LedConfigurationNode, LedConfiguration, ConfigurationViewModel>(
                Node, Node.Configurations, (node, configuration) => new ConfigurationViewModel(this, configuration), viewModel => viewModel.Configuration);

            // Configurations are listed by cluster name, so a renamed cluster moves on RefreshConfigurationsView.
            m_configurationsView = CollectionViewSource.GetDefaultView(Configurations.Items);
            m_configurationsView.SortDescriptions.Add(new SortDescription(nameof(ConfigurationViewModel.ClusterName), ListSortDirection.Ascending));

            AddConfiguration = new AddLedConfigurationViewModel(Node);
            ShowAddConfigurationCommand = new ParameterlessCommand(() => AddConfiguration.ShowAddConfigurationDialog = true) { IsExecuteDisabled = !IsEditable };
            RemoveConfigurationsCommand = new ParameterlessCommand(RemoveConfigurations);
            Configurations.SelectedItems.CollectionChanged += SelectedConfigurations_CollectionChanged;
            UpdateCommands();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Configurations != null)
            {
                Configurations.SelectedItems.CollectionChanged -= SelectedConfigurations_CollectionChanged;
                Configurations.Dispose();
                Configurations = null;
                AddConfiguration.Dispose();
            }

            base.Dispose(disposing);
        }

        public LedConfigurationNode Node { get; private set; }

        /// <summary>
        /// Gets whether the node may be edited.
        /// </summary>
        public bool IsEditable
        {
            get { return Node.Visibility == SetupNodeVisibility.Editable; }
        }

        public CollectionViewModel<LedConfigurationNode, LedConfiguration, ConfigurationViewModel> Configurations { get; private set; }

        /// <summary>
        /// Gets the view model that adds a configuration for a cluster.
        /// </summary>
        public AddLedConfigurationViewModel AddConfiguration { get; private set; }

        /// <summary>
        /// Gets the configuration whose pattern was last made current.
        /// </summary>
        public ConfigurationViewModel ActiveConfiguration
        {
            get { return m_activeConfiguration; }
            private set { Set(s_activeConfigurationChangedArgs, ref m_activeConfiguration, value); }
        }

        public ParameterlessCommand ShowAddConfigurationCommand { get; private set; }

        public ParameterlessCommand RemoveConfigurationsCommand { get; private set; }

        public object GetViewModelForState(object state)
        {
            return this;
        }

        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            // The configuration holding the element is opened, and the pattern holding it selected.
            var ancestors = element.GetAncestors(true).ToList();
            var configuration = ancestors.OfType<LedConfiguration>().FirstOrDefault();
            var configurationViewModel = Configurations.Items.FirstOrDefault(vm => vm.Configuration == configuration);
            if (configurationViewModel != null)
            {
                configurationViewModel.IsExpanded = true;
                var pattern = ancestors.OfType<LedPattern>().FirstOrDefault();
                var patternViewModel = configurationViewModel.Patterns.Items.FirstOrDefault(vm => vm.Pattern == pattern);
                if (patternViewModel != null)
                {
                    configurationViewModel.Patterns.SelectedItems.Clear();
                    configurationViewModel.Patterns.SelectedItems.Add(patternViewModel);
                }

                m_configurationsView.MoveCurrentTo(configurationViewModel);
            }

            viewModel = this;
            label = Node.Name;
        }

        /// <summary>
        /// Sorts the configurations again (a name has changed).
        /// </summary>
        internal void RefreshConfigurationsView()
        {
            m_configurationsView.Refresh();
        }

        /// <summary>
        /// Makes the configuration the active one: the patterns selected in the others are deselected.
        /// </summary>
        internal void HookupConfiguration(ConfigurationViewModel configuration)
        {
            foreach (var other in Configurations.Items.Where(vm => vm != configuration))
            {
                other.Patterns.SelectedItems.Clear();
            }

            ActiveConfiguration = configuration;
        }

        private void RemoveConfigurations()
        {
            // Copied first: removing configurations changes the selection being read.
            foreach (var configuration in Configurations.SelectedItems.Select(vm => vm.Configuration).ToList())
            {
                Node.RemoveLedConfiguration(configuration);
            }
        }

        private void SelectedConfigurations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCommands();
        }

        private void UpdateCommands()
        {
            RemoveConfigurationsCommand.IsExecuteDisabled = !IsEditable || !Configurations.SelectedItems.Any();
        }
    }
}
