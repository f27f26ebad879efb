/*
 * Wraps one migratable setting for display and reports whether it currently blocks migration. The
 * constructor subscribes to the setting's ErrorsChanged and ShouldMigrateChanged events. Each
 * change asks the shared window view model to refresh its commands and raises a change
 * notification for HasMigrationError, so a new error or a new selection reaches both the command
 * state and the view. Dispose with disposing true detaches both handlers.
 */
using System;
using System.ComponentModel;

using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.MigratableSettings
{
    public class MigratableSettingBaseViewModel : DisposableNotifyPropertyChangedBase
    {
        /// <summary>
        /// One cached event-args instance is reused for every HasMigrationError notification,
        /// because the computed property has no backing field of its own.
        /// </summary>
        private static PropertyChangedEventArgs s_hasMigrationErrorPropertyChangedEventArgs = new PropertyChangedEventArgs("HasMigrationError");

        private readonly MigrateSettingsWindowViewModel m_windowViewModel;

        public MigratableSettingBaseViewModel(MigratableSettingBase migratableSettingBase, MigrateSettingsWindowViewModel windowViewModel)
        {
            if (migratableSettingBase == null)
            {
                throw new ArgumentNullException("migratableSettingBase");
            }

            if (windowViewModel == null)
            {
                throw new ArgumentNullException("windowViewModel");
            }

            m_windowViewModel = windowViewModel;

            SettingBase = migratableSettingBase;
            SettingBase.ErrorsChanged += SettingBase_ErrorsChanged;
            SettingBase.ShouldMigrateChanged += SettingBase_ShouldMigrateChanged;

            IsExpanded = false;

            this.OnPropertyChanged(s_hasMigrationErrorPropertyChangedEventArgs);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                SettingBase.ErrorsChanged -= SettingBase_ErrorsChanged;
                SettingBase.ShouldMigrateChanged -= SettingBase_ShouldMigrateChanged;
            }
        }

        public MigratableSettingBase SettingBase { get; private set; }

        public bool IsExpanded { get; private set; }

        public bool HasMigrationError
        {
            // ShouldMigrate is compared with != false, so a null value counts as selected. For
            // example, HasErrors true with ShouldMigrate null reports an error, while
            // ShouldMigrate false hides any errors.
            get { return SettingBase.HasErrors == true && SettingBase.ShouldMigrate != false; }
        }

        private void SettingBase_ShouldMigrateChanged(object sender, EventArgs e)
        {
            m_windowViewModel.UpdateCommands();
            this.OnPropertyChanged(s_hasMigrationErrorPropertyChangedEventArgs);
        }

        private void SettingBase_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            m_windowViewModel.UpdateCommands();
            this.OnPropertyChanged(s_hasMigrationErrorPropertyChangedEventArgs);
        }
    }
}
