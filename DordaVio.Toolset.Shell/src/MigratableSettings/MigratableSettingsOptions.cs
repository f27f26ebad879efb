/*
 * Three choices for settings: migrate now, migrate later, or ignore.
 */
namespace DordaVio.Toolset.Shell.MigratableSettings
{
    public enum MigratableSettingsOptions { MigrateLater, Migrate, Ignore }
}
