/*
 * WPF user control code-behind whose constructor only builds the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade.Views
{
    /// <summary>
    /// Interaction logic for UpgradeSettingsView.xaml
    /// </summary>
    public partial class UpgradeSettingsView : UserControl
    {
        public UpgradeSettingsView()
        {
            // Without this generated call, none of the XAML-declared elements get created.
            InitializeComponent();
        }
    }
}
