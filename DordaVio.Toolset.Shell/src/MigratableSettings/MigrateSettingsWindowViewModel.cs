using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Shell.Properties;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.MigratableSettings
{
    /// <summary>
    /// View model for the settings migration user interface.
    /// </summary>
    public class MigrateSettingsWindowViewModel : NotifyPropertyChangedBase
    {
        private readonly IList<MigratableSettingBaseViewModel> m_migratableSettings = new List<MigratableSettingBaseViewModel>();
        private Version m_selectedToolsetVersion;
        private readonly ICollectionView m_migratableSettingsView;

        /// <summary>
        /// Create a new instance of the MigrateSettingsWindowViewModel class.
        /// </summary>
        /// <param name="previousToolsetVersions">The previous versions of the toolset that are to be made
        /// available this view model.</param>
        public MigrateSettingsWindowViewModel(IEnumerable<Version> previousToolsetVersions)
        {
            // The ordering is deferred, so the sequence passed in is enumerated again on every
            // read of this property, and a one-shot sequence would come back empty the second
            // time. With no previous versions, the selected version stays null and the settings
            // list stays empty.
            PreviousToolsetVersions = previousToolsetVersions.OrderByDescending(v => v);

            Version firstToolsetVersion = PreviousToolsetVersions.FirstOrDefault();
            if (firstToolsetVersion != null)
            {
                m_selectedToolsetVersion = firstToolsetVersion;
            }

            // Manage the collection view of migratable settings, so we can support sorting.
            m_migratableSettingsView = CollectionViewSource.GetDefaultView(m_migratableSettings);
            // The sort path goes through SettingBase, so every item added to the list must expose
            // a SettingBase with a Name. Sorting is done by the view and the underlying list keeps
            // insertion order.
            m_migratableSettingsView.SortDescriptions.Add(
                new SortDescription("SettingBase.Name", ListSortDirection.Ascending));

            // Create commands.
            this.MigrateCommand = new ParameterCommand<IMigrateWindow>(this.OnMigrate);
            this.IgnoreCommand = new ParameterCommand<IMigrateWindow>(this.OnIgnore);

            // (Re)initialise the settings collections.
            UpdateSettings();
        }

        /// <summary>
        /// Gets the option selected: migrate, or ignore migratable settings.
        /// </summary>
        public MigratableSettingsOptions MigrateOption { get; private set; }

        /// <summary>
        /// Gets the enumerable collection of previous versions for which the user may choose to migrate
        /// settings. Values are always ordered by highest version first.
        /// </summary>
        public IEnumerable<Version> PreviousToolsetVersions { get; private set; }

        /// <summary>
        /// Get or set the previous version of the toolset to which the <see cref="MigratableSettings"/> collection applies.
        /// </summary>
        public Version SelectedToolsetVersion
        {
            get
            {
                return m_selectedToolsetVersion;
            }
            set
            {
                // Version compares by value here, so choosing an equal version object does not
                // rebuild the list. That rebuild would throw away the user's current migrate
                // choices.
                if (m_selectedToolsetVersion != value)
                {
                    m_selectedToolsetVersion = value;
                    UpdateSettings();
                }
            }
        }

        /// <summary>
        /// Gets an enumerable collection of settings that may be migrated to the current version of the toolset.
        /// </summary>
        public IEnumerable<MigratableSettingBaseViewModel> MigratableSettings
        {
            get { return m_migratableSettings; }
        }

        /// <summary>
        /// Command for migrating settings.
        /// </summary>
        public ParameterCommand<IMigrateWindow> MigrateCommand { get; private set; }

        /// <summary>
        /// Command for ignoring migration of settings.
        /// </summary>
        public ParameterCommand<IMigrateWindow> IgnoreCommand { get; private set; }

        private void UpdateSettings()
        {
            // Rebuilding replaces every item view model, so any ShouldMigrate choices made for the
            // previously selected version are lost.
            m_migratableSettings.Clear();

            if (this.SelectedToolsetVersion != null)
            {
                foreach (MigratableSettingBase migratableSetting in App.GetMigratableSettings(this.SelectedToolsetVersion))
                {
                    // Only MigratableSetting and MigratableSettingGroup are recognised. Any other
                    // MigratableSettingBase type is skipped without being shown.
                    var setting = migratableSetting as MigratableSetting;
                    if (setting != null)
                    {
                        m_migratableSettings.Add(new MigratableSettingViewModel(setting, this));
                    }
                    else
                    {
                        var group = migratableSetting as MigratableSettingGroup;
                        if (group != null)
                        {
                            m_migratableSettings.Add(new MigratableSettingGroupViewModel(group, this));
                        }
                    }
                }
            }

            // Refresh the collection view.
            m_migratableSettingsView.Refresh();

            // Finally update the migrate command's CanExecute.
            this.UpdateCommands();
        }

        /// <summary>
        /// Both commands clear the notification flag before closing, so choosing either one stops
        /// the prompt from coming back. MigrateOption is set before Close so that whoever reads it
        /// after the window closes sees the final choice.
        /// </summary>
        private void OnMigrate(IMigrateWindow sender)
        {
            // Make sure we don't show the user the notification next time.
            Settings.Default.ShowMigrateSettingsAvailable = false;
            Settings.Default.Save();

            // We must tell the application about what option was selected.
            this.MigrateOption = MigratableSettingsOptions.Migrate;
            sender.Close();
        }

        private void OnIgnore(IMigrateWindow sender)
        {
            // Make sure we don't show the user the notification next time.
            Settings.Default.ShowMigrateSettingsAvailable = false;
            Settings.Default.Save();

            // We must tell the application about what option was selected.
            this.MigrateOption = MigratableSettingsOptions.Ignore;
            sender.Close();
        }

        /// <summary>
        /// Update the state of commands managed by this view model.
        /// </summary>
        public void UpdateCommands()
        {
            // Update the MigrateCommand's CanExecute.
            bool noneSelectedToMigrate = this.m_migratableSettings.All(m => m.SettingBase.ShouldMigrate == false);
            bool anyHasErrors = this.m_migratableSettings.Any(m => m.SettingBase.HasErrors);
            // Migrate is disabled when nothing is ticked or when any item has errors. An empty
            // list counts as none selected, because All is true on an empty sequence.
            this.MigrateCommand.IsExecuteDisabled = noneSelectedToMigrate || anyHasErrors;
        }
    }
}
