using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// Interaction logic for StreamView.xaml
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class StreamView : UserControl
    {
        public StreamView()
        {
            // Loads the XAML, which wires the grid's double-click handler.
            InitializeComponent();
        }

        /// <summary>
        /// Handles the MouseDoubleClick event of the DataGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The DataContext may be unset or of another view model type; the "as" cast yields
            // null then, so the double-click is ignored instead of throwing.
            var viewModel = DataContext as CanStreamViewModel;
            // Packet editing opens only when the view model permits it; read-only views swallow
            // the double-click.
            if (viewModel != null && viewModel.AllowEditing)
                viewModel.Streams.EditCanPackets(viewModel);
        }
    }
}
