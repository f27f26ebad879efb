/*
 * Wraps one node's locking configuration for display and gets that node's app bar icon from the
 * owning SetupLockingRootViewModel, keyed by the configured node's runtime type.
 */
using System;
using DordaVio.Toolset.Setups.Nodes;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.ViewModels;
using Media = System.Windows.Media;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class SetupNodeLockingConfigurationViewModel : NotifyPropertyChangedBase {
        private readonly SetupLockingRootViewModel m_parent;
        internal SetupNodeLockingConfigurationViewModel(SetupNodeLockingConfiguration configuration, SetupLockingRootViewModel parent) {
            if(configuration == null) { throw new ArgumentNullException("configuration"); }
            if(parent == null) { throw new ArgumentNullException("parent"); }

            Configuration = configuration;
            m_parent = parent;
        }
        public SetupNodeLockingConfiguration Configuration {
            get;
            private set;
        }
        public Media.DrawingBrush AppBarIconBrush {
            // Each read calls the parent again, and the parent loads a fresh brush on every call.
            get { return m_parent.GetAppBarIconBrush(Configuration.Node.GetType()); }
        }
    }
}
