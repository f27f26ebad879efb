namespace DordaVio.Toolset.Shell.Watch.View
{
    /// <summary>
    /// Interaction logic for ChartRecorderSettingsView.xaml
    /// </summary>
    public partial class ChartRecorderSettingsView : System.Windows.Controls.UserControl
    {
        public ChartRecorderSettingsView()
        {
            InitializeComponent();
        }
    }
}
