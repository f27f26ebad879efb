namespace DordaVio.Toolset.Shell.Watch.View
{
    /// <summary>
    /// Interaction logic for ChannelListSettingsView.xaml
    /// </summary>
    public partial class ChannelListSettingsView : System.Windows.Controls.UserControl
    {
        public ChannelListSettingsView()
        {
            InitializeComponent();
        }
    }
}
