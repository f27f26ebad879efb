/*
 * Exposes a logging capacity and whether it is standard or scrutineering.
 */
namespace DordaVio.Toolset.Setups
{
    public interface ILoggingCapacityVariantSettings
    {
        int Capacity { get; }

        LoggingCapacityVariantSettingsType SettingsType { get; }
    }
}
