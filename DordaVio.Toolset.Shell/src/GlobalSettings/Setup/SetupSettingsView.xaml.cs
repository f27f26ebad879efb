namespace DordaVio.Toolset.Shell.GlobalSettings.Setup
{
    /// <summary>
    /// Interaction logic for SetupSettingsView.xaml
    /// </summary>
    public partial class SetupSettingsView : System.Windows.Controls.UserControl
    {
        public SetupSettingsView()
        {
            InitializeComponent();
        }
    }
}
