using System;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// Interaction logic for DecodeBitFieldCanPacketContentView.xaml
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class DecodeBitFieldCanPacketContentView : UserControl
    {
        /// <summary>
        /// Kept only so existing references still compile; the Obsolete attribute makes every use
        /// raise a compiler warning.
        /// </summary>
        public DecodeBitFieldCanPacketContentView()
        {
            // Loads the paired XAML markup: the content's name and protection, and its bit fields
            // and their entries.
            InitializeComponent();
        }
    }
}
