namespace DordaVio.Toolset.Shell.GlobalSettings.Offload
{
    /// <summary>
    /// Interaction logic for OffloadSettingsView.xaml
    /// </summary>
    public partial class OffloadSettingsView : System.Windows.Controls.UserControl
    {
        public OffloadSettingsView()
        {
            InitializeComponent();
        }
    }
}
