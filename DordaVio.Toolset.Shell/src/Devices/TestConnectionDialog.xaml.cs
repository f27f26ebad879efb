namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Interaction logic for TestConnectionDialog.xaml
    /// </summary>
    public partial class TestConnectionDialog : System.Windows.Window
    {
        public TestConnectionDialog()
        {
            InitializeComponent();
        }
    }
}
