/*
 * Presents a single migratable setting, adding a rename flag and a settable CanMigrateSetting flag
 * to the base view model. HasRenameAction is computed from the setting's Action, so the
 * ActionChanged handler raises its change notification to refresh bindings. Dispose detaches that
 * handler before the base class releases its own.
 */
using System.ComponentModel;

namespace DordaVio.Toolset.Shell.MigratableSettings
{
    public class MigratableSettingViewModel : MigratableSettingBaseViewModel
    {
        private static PropertyChangedEventArgs s_canMigrateSettingChangedArgs = new PropertyChangedEventArgs("CanMigrateSetting");
        private static PropertyChangedEventArgs s_hasRenameActionChangedArgs = new PropertyChangedEventArgs("HasRenameAction");
        private bool m_canMigrateSetting;

        public MigratableSettingViewModel(MigratableSetting setting, MigrateSettingsWindowViewModel windowViewModel)
            : base(setting, windowViewModel)
        {
            Setting.ActionChanged += Setting_ActionChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                Setting.ActionChanged -= Setting_ActionChanged;
            }

            base.Dispose(disposing);
        }

        public bool CanMigrateSetting
        {
            get
            {
                return m_canMigrateSetting;
            }
            set
            {
                // Notifies only on a real change, so setting the same value twice raises no event.
                if (m_canMigrateSetting != value)
                {
                    m_canMigrateSetting = value;
                    this.OnPropertyChanged(s_canMigrateSettingChangedArgs);
                }
            }
        }

        public bool HasRenameAction
        {
            // There is no backing field: the value is read from the setting each time and
            // announced by Setting_ActionChanged.
            get { return Setting.Action == MigrationAction.Rename; }
        }

        public MigratableSetting Setting
        {
            get { return (MigratableSetting)SettingBase; }
        }

        private void Setting_ActionChanged(object sender, System.EventArgs e)
        {
            this.OnPropertyChanged(s_hasRenameActionChangedArgs);
        }
    }
}
