using System;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// Interaction logic for CanPacketView.xaml
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class CanPacketView : UserControl
    {
        /// <summary>
        /// The constructor only loads markup holding a grid with MuxTypeColumn and MuxIndexColumn,
        /// which are declared but never bound.
        /// </summary>
        public CanPacketView()
        {
            InitializeComponent();
        }
    }
}
