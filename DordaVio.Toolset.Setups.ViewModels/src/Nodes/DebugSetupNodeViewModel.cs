/*
 * Wraps a setup node for the debug channels list, passing IsEnabled straight through to the node's
 * debug flag and getting its app bar icon from the parent root view-model.
 */
using System;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Nodes;

using Media = System.Windows.Media;
using DordaVio.Toolset.Setups.Functions;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class DebugSetupNodeViewModel : ViewModelBase {
        private readonly DebugChannelsRootViewModel m_parent;
        internal DebugSetupNodeViewModel(SetupNode node, DebugChannelsRootViewModel parent) : base(node) {
            if(node == null) { throw new ArgumentNullException("node"); }
            if(parent == null) { throw new ArgumentNullException("parent"); }

            Node = node;
            m_parent = parent;
        }
        public SetupNode Node {
            get;
            private set;
        }
        public bool IsEnabled {
            get { return Node.IsDebugEnabled; }
            set { Node.IsDebugEnabled = value; }
        }
        public Media.DrawingBrush AppBarIconBrush {
            // The node's runtime type is used, so each derived node class finds its own registered
            // icon.
            get { return m_parent.GetAppBarIconBrush(Node.GetType()); }
        }
    }
}
