namespace DordaVio.Toolset.Shell.GlobalSettings.Telemetry
{
    /// <summary>
    /// Interaction logic for TelemetrySettingsView.xaml
    /// </summary>
    public partial class TelemetrySettingsView : System.Windows.Controls.UserControl
    {
        public TelemetrySettingsView()
        {
            InitializeComponent();
        }
    }
}
