/*
 * Four ways to apply a migrated item: add, replace, rename, add-or-replace.
 */
using Qualefen.Infrastructure;

namespace DordaVio.Toolset.Shell.MigratableSettings
{
    [EnumResourceManagerForLabels(typeof(MigratableSettingsResources))]
    public enum MigrationAction { Add, Replace, Rename, AddOrReplace }
}
