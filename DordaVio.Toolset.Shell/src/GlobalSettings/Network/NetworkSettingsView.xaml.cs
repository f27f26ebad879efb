namespace DordaVio.Toolset.Shell.GlobalSettings.Network
{
    /// <summary>
    /// Interaction logic for NetworkSettingsView.xaml
    /// </summary>
    public partial class NetworkSettingsView : System.Windows.Controls.UserControl
    {
        public NetworkSettingsView()
        {
            InitializeComponent();
        }
    }
}
