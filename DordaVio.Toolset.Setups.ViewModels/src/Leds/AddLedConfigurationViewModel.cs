using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DordaVio.Toolset.Setups.Leds;
using DordaVio.Toolset.ViewModels;


#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.Leds
{
    [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "AddLed")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class AddLedConfigurationViewModel : ViewModelBase
    {
        public AddLedConfigurationViewModel(LedConfigurationNode node)
            : base(node)
        {
            Node = node;
            // Created before SelectedCluster is set, because the setter calls UpdateCommands,
            // which uses this command.
            AddConfigurationCommand = new ParameterlessCommand(OnAddConfiguration);

            // Create for all clusters a view model
            var clusters = node.Setup.GetResolvedResources<LedCluster>().Select(cluster => new ClusterViewModel(cluster));
            Clusters = new ObservableCollection<ClusterViewModel>(clusters);
            
            // the available clusters, and set the first one to be the selected cluster, which results in the
            // commands to be updated
            if (Clusters.Any())
                SelectedCluster = Clusters.First();
            else
                UpdateCommands();

        }


        /// <summary>
        /// Gets the node.
        /// </summary>
        /// <value>The node.</value>
        public LedConfigurationNode Node { get; private set; }



        /// <summary>
        /// Gets the clusters.
        /// </summary>
        /// <value>The clusters.</value>
        public ObservableCollection<ClusterViewModel> Clusters { get; private set; }

        /// <summary>
        /// Gets or sets the selected cluster.
        /// </summary>
        /// <value>The selected cluster.</value>
        public ClusterViewModel SelectedCluster
        {
            get
            {
                return m_selectedCluster;
            }

            set
            {
                // Commands update only on an actual change, so setting the same cluster again does
                // nothing.
                if (m_selectedCluster != value)
                {
                    m_selectedCluster = value;
                    UpdateCommands();
                }
            }
        }



        /// <summary>
        /// Gets or sets if a the add configuration window is shown to the user.
        /// </summary>
        /// <value>
        ///   <c>true</c> if  add configuration window is shown to the user.; otherwise, <c>false</c>.
        /// </value>
        public Boolean ShowAddConfigurationDialog
        {
            get
            {
                return m_showAddConfigurationDialog;
            }

            set
            {
                if (m_showAddConfigurationDialog != value)
                {
                    m_showAddConfigurationDialog = value;
                    OnPropertyChanged(() => ShowAddConfigurationDialog);
                }
            }
        }


        /// <summary>
        /// Gets the add configuration command.
        /// </summary>
        /// <value>The add configuration command.</value>
        public ParameterlessCommand AddConfigurationCommand { get; private set; }




        /// <summary>
        /// Runs only while the command is enabled, which needs a selected cluster, so
        /// SelectedCluster is not null here.
        /// </summary>
        private void OnAddConfiguration()
        {
            // Add the configuration and hide the window
            Node.AddLedConfiguration(SelectedCluster.Cluster.Category);
            ShowAddConfigurationDialog = false;

        }


        private void UpdateCommands()
        {
            // Adding is disabled whenever no cluster is selected.
            AddConfigurationCommand.IsExecuteDisabled = SelectedCluster == null;
        }


        private Boolean m_showAddConfigurationDialog;
        private ClusterViewModel m_selectedCluster;

    }
}
