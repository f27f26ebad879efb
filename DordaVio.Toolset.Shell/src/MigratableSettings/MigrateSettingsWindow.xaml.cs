namespace DordaVio.Toolset.Shell.MigratableSettings
{
    /// <summary>
    /// Interaction logic for MigrateSettingsWindow.xaml
    /// </summary>
    public partial class MigrateSettingsWindow : System.Windows.Window, IMigrateWindow
    {
        public MigrateSettingsWindow()
        {
            InitializeComponent();
        }
    }
}
