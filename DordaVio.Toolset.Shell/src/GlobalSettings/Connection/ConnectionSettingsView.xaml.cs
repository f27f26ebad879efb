namespace DordaVio.Toolset.Shell.GlobalSettings.Connection
{
    /// <summary>
    /// Interaction logic for ConnectionSettingsView.xaml
    /// </summary>
    public partial class ConnectionSettingsView : System.Windows.Controls.UserControl
    {
        public ConnectionSettingsView()
        {
            InitializeComponent();
        }
    }
}
