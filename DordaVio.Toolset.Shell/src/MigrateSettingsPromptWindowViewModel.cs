namespace DordaVio.Toolset.Shell
{
    using System;

    using DordaVio.Diagnostics;
    using DordaVio.Toolset.Shell.MigratableSettings;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// The view model for migrate settings prompting user to do/delay or ignore the migration.
    /// </summary>
    public class MigrateSettingsPromptWindowViewModel
    {
        private readonly Func<MigratableSettingsOptions> m_showMigrateSettingsWindow;

        private const string s_source = "Settings Migration";

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrateSettingsPromptWindowViewModel"/> class.
        /// </summary>
        /// <param name="showMigrateSettingsWindow">The action that shows settings window for migrating settings the was passed from the parent class.</param>
        public MigrateSettingsPromptWindowViewModel(Func<MigratableSettingsOptions> showMigrateSettingsWindow)
        {
            if (showMigrateSettingsWindow == null)
            {
                throw new ArgumentNullException(nameof(showMigrateSettingsWindow));
            }

            m_showMigrateSettingsWindow = showMigrateSettingsWindow;
            // Showing the prompt marks migration as still on offer and saves it at once, so the
            // offer outlives a crash or a Delay choice.
            Properties.Settings.Default.ShowMigrateSettingsAvailable = true;
            Properties.Settings.Default.Save();

            MigrateSettingsCommand = new ParameterCommand<IMigrateWindow>(OnMigrateSettings);
            DelayCommand = new ParameterCommand<IMigrateWindow>(OnDelay);
            IgnoreCommand = new ParameterCommand<IMigrateWindow>(OnIgnore);
        }

        /// <summary>
        /// Gets the command that gets called when user decided to review and do settings migration.
        /// </summary>
        public ParameterCommand<IMigrateWindow> MigrateSettingsCommand { get; }

        /// <summary>
        /// Gets the command that gets called when user decided to postpone settings migration.
        /// </summary>
        public ParameterCommand<IMigrateWindow> DelayCommand { get; }

        /// <summary>
        /// Gets the command that gets called when user decided to ignore settings migration.
        /// </summary>
        public ParameterCommand<IMigrateWindow> IgnoreCommand { get; }

        private void OnMigrateSettings(IMigrateWindow sender)
        {
            // The migration window is shown before this prompt closes; its returned options are
            // not used here.
            m_showMigrateSettingsWindow();
            sender.Close();
        }

        private void OnDelay(IMigrateWindow sender)
        {
            Log.Add(
                Severity.Info,
                s_source,
                "Postponing settings migration");

            // Delay leaves ShowMigrateSettingsAvailable true, so the offer stays open.
            sender.Close();
        }

        private void OnIgnore(IMigrateWindow sender)
        {
            Log.Add(
                Severity.Info,
                s_source,
                "Ignoring migration of settings from previous Toolset version");
            // Only Ignore clears the flag, which turns the offer off for later runs.
            Properties.Settings.Default.ShowMigrateSettingsAvailable = false;
            Properties.Settings.Default.Save();

            sender.Close();
        }
    }
}
