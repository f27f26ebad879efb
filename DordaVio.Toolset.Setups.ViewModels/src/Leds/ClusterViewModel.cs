/*
 * A view model around one LED cluster. The cluster is passed to the base view model and kept in
 * the read-only Cluster property, which AddLedConfigurationViewModel reads to get the category for
 * a new configuration.
 */
using System;
using System.Windows.Input;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Leds;

#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.Leds
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ClusterViewModel : ViewModelBase
    {
        public ClusterViewModel(LedCluster cluster)
            : base(cluster)
        {
            Cluster = cluster;
        }

        public LedCluster Cluster { get; private set; }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public IEnumerable<Led> Leds { get { return null; } }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public ICommand ToggleModeCommand { get { return null; } }




    }
}
