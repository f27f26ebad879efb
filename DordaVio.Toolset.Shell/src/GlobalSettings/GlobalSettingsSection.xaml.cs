namespace DordaVio.Toolset.Shell.GlobalSettings
{
    /// <summary>
    /// The Settings section: the settings pages and the view of the current one (DataContext: <see cref="GlobalSettingsSectionViewModel"/>).
    /// </summary>
    public partial class GlobalSettingsSection : System.Windows.Controls.UserControl
    {
        public GlobalSettingsSection()
        {
            InitializeComponent();
        }
    }
}
