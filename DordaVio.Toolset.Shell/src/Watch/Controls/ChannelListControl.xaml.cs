namespace DordaVio.Toolset.Shell.Watch.Controls
{
    /// <summary>
    /// Interaction logic for ChannelListControl.xaml
    /// </summary>
    public partial class ChannelListControl : System.Windows.Controls.UserControl
    {
        public ChannelListControl()
        {
            InitializeComponent();
        }
    }
}
