namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Interaction logic for NavigationErrorView.xaml
    /// </summary>
    public partial class NavigationErrorView : System.Windows.Controls.UserControl
    {
        public NavigationErrorView()
        {
            InitializeComponent();
        }
    }
}
