using System.Windows;
using Qualefen.UI;

namespace DordaVio.Toolset.Shell.Devices
{
    public partial class EditPropertiesOnDeviceView
    {
        public EditPropertiesOnDeviceView()
        {
            InitializeComponent();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            // The view has no Close of its own, so it closes whichever Window contains it;
            // FindAncestor and its true argument come from Qualefen.UI.
            Parent.FindAncestor<Window>(true).Close();
        }
    }
}
