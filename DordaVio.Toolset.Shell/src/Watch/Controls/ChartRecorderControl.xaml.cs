namespace DordaVio.Toolset.Shell.Watch.Controls
{
    /// <summary>
    /// Interaction logic for ChartRecorderControl.xaml
    /// </summary>
    public partial class ChartRecorderControl : System.Windows.Controls.UserControl
    {
        public ChartRecorderControl()
        {
            InitializeComponent();
        }
    }
}
