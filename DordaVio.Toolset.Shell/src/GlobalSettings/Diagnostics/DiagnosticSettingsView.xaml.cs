namespace DordaVio.Toolset.Shell.GlobalSettings.Diagnostics
{
    /// <summary>
    /// Interaction logic for DiagnosticSettingsView.xaml
    /// </summary>
    public partial class DiagnosticSettingsView : System.Windows.Controls.UserControl
    {
        public DiagnosticSettingsView()
        {
            InitializeComponent();
        }
    }
}
