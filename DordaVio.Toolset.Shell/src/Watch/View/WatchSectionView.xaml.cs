namespace DordaVio.Toolset.Shell.Watch.View
{
    /// <summary>
    /// The Live Data section: the watch pages and the telemetry sources (DataContext: the WatchSectionViewModel).
    /// </summary>
    public partial class WatchSectionView : System.Windows.Controls.UserControl
    {
        public WatchSectionView()
        {
            InitializeComponent();
        }
    }
}
