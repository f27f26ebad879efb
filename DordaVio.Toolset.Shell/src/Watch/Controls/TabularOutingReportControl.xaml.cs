namespace DordaVio.Toolset.Shell.Watch.Controls
{
    /// <summary>
    /// Interaction logic for TabularOutingReportControl.xaml
    /// </summary>
    public partial class TabularOutingReportControl : System.Windows.Controls.UserControl
    {
        public TabularOutingReportControl()
        {
            InitializeComponent();
        }
    }
}
