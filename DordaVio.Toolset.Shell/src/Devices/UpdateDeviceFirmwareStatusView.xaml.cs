namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Interaction logic for UpdateDeviceFirmwareStatusView.xaml
    /// </summary>
    public partial class UpdateDeviceFirmwareStatusView : System.Windows.Window
    {
        public UpdateDeviceFirmwareStatusView()
        {
            InitializeComponent();
        }
    }
}
