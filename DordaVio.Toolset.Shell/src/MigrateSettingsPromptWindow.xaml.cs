namespace DordaVio.Toolset.Shell
{
    /// <summary>
    /// Interaction logic for MigrateSettingsPromptWindow.xaml
    /// </summary>
    public partial class MigrateSettingsPromptWindow : System.Windows.Window, IMigrateWindow
    {
        public MigrateSettingsPromptWindow()
        {
            InitializeComponent();
        }
    }
}
