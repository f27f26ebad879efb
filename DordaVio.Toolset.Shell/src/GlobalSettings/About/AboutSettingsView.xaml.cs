namespace DordaVio.Toolset.Shell.GlobalSettings.About
{
    /// <summary>
    /// Interaction logic for AboutSettingsView.xaml
    /// </summary>
    public partial class AboutSettingsView : System.Windows.Controls.UserControl
    {
        public AboutSettingsView()
        {
            InitializeComponent();
        }
    }
}
