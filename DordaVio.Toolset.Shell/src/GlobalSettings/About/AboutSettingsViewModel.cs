using System.Reflection;
using System.Windows;

namespace DordaVio.Toolset.Shell.GlobalSettings.About
{
    /// <summary>
    /// The about page of the settings: the application's title and version. It has nothing to apply.
    /// </summary>
    public sealed class AboutSettingsViewModel : SettingsViewModelBase
    {
        public AboutSettingsViewModel()
            : base(GlobalSettingsResources.AboutSettingsDisplayName)
        {
        }

        public string ApplicationTitle => ApplicationDetails.FullApplicationTitle;

        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        protected override FrameworkElement CreateSettingsView()
        {
            return new AboutSettingsView { DataContext = this };
        }
    }
}
