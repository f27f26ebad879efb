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
        /// Loads the markup: the packet's contents, with the mux and bit field columns of a decoding packet.
        /// </summary>
        public CanPacketView()
        {
            InitializeComponent();
            DataContextChanged += CanPacketView_DataContextChanged;
        }

        /// <summary>
        /// Only the contents of a decoding packet are multiplexed or hold bit fields, so the columns show for it alone.
        /// </summary>
        private void CanPacketView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var packet = DataContext as CanPacketViewModel;
            var visibility = packet != null && packet.DisplayMuxProperties ? Visibility.Visible : Visibility.Collapsed;
            MuxTypeColumn.Visibility = visibility;
            MuxIndexColumn.Visibility = visibility;
            BitFieldsColumn.Visibility = visibility;
        }
    }
}
