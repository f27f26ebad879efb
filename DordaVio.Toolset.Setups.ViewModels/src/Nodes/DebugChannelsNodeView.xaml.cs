using System;
using System.Windows.Controls;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes {
    /// <summary>
    /// Interaction logic for DebugChannelsNodeView.xaml
    /// </summary>
    [NoAutoTitle]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [HandlesScrolling]
    public partial class DebugChannelsNodeView : UserControl {

        /// <summary>
        /// Initializes a new instance of the <see cref="DebugChannelsNodeView"/> class.
        /// </summary>
        public DebugChannelsNodeView() {
            // This loads the XAML and assigns the named fields such as advancedItemsControl and
            // channelName, which stay null until it has run.
            InitializeComponent();
        }
    }
}
