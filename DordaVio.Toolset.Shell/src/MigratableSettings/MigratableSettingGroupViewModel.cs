/*
 * Presents a group together with one child view model per member, all sharing the window view
 * model. ToList creates the children once, and Group casts SettingBase back to the
 * MigratableSettingGroup the constructor received.
 */
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Shell.MigratableSettings
{
    public class MigratableSettingGroupViewModel : MigratableSettingBaseViewModel
    {
        public MigratableSettingGroupViewModel(MigratableSettingGroup group, MigrateSettingsWindowViewModel windowViewModel)
            : base(group, windowViewModel)
        {
            Settings = group.Members.Select(m => new MigratableSettingViewModel(m, windowViewModel)).ToList();
        }

        public MigratableSettingGroup Group
        {
            get { return (MigratableSettingGroup)SettingBase; }
        }

        public IEnumerable<MigratableSettingViewModel> Settings { get; private set; }
    }
}
