namespace DordaVio.Toolset.Shell.Actions
{
    /// <summary>
    /// Interaction logic for ActionsViewerView.xaml
    /// </summary>
    public partial class ActionsViewerView : System.Windows.Controls.UserControl
    {
        public ActionsViewerView()
        {
            InitializeComponent();
        }
    }
}
