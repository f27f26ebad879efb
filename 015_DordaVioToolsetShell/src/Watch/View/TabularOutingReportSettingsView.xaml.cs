namespace DordaVio.Toolset.Shell.Watch.View
{
    /// <summary>
    /// Interaction logic for TabularOutingReportSettingsView.xaml
    /// </summary>
    public partial class TabularOutingReportSettingsView : System.Windows.Controls.UserControl
    {
        public TabularOutingReportSettingsView()
        {
            InitializeComponent();
        }
    }
}
