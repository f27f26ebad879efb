/*
 * Stages of an application update, from idle through checking and downloading, then waiting on
 * device updates and idle devices, to installing.
 */
using Qualefen.Infrastructure;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    [EnumResourceManagerForLabels(typeof(UpgradeResources))]
    public enum ApplicationUpdateState
    {
        Idle,
        Checking,
        Checked,
        StartingDownload,
        Downloading,
        Downloaded,
        WaitingForDeviceUpdates,
        WaitingForDevicesToBecomeIdle,
        ReadyToInstall,
        Installing
    }
}
