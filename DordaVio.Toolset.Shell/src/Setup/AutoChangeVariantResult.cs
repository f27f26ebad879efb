/*
 * Three outcomes: cancel, keep the device's variant, or use the setup's.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    public enum AutoChangeVariantResult { Cancel, UseDeviceVariant, UseSetupVariant }
}
