namespace DordaVio.Toolset.Shell.Actions
{
    /// <summary>
    /// Interaction logic for CloningActionView.xaml
    /// </summary>
    public partial class CloningActionView : System.Windows.Controls.UserControl
    {
        public CloningActionView()
        {
            InitializeComponent();
        }
    }
}
