/*
 * Stages of a device update, from idle through checking and downloading to installing and
 * installed.
 */
using Qualefen.Infrastructure;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    [EnumResourceManagerForLabels(typeof(UpgradeResources))]
    public enum DeviceUpdateState
    {
        Idle,
        Checking,
        Checked,
        StartingDownload,
        Downloading,
        PreparingForInstall,
        InstallingDevice,
        Installed
    }
}
