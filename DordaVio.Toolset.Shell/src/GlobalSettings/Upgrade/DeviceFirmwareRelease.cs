/*
 * Pairs a device name with one of its firmware releases, plus a release note path that only code
 * in this assembly can set after construction; the debugger shows the name, version and beta flag.
 */
using System.Diagnostics;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    /// <summary>
    /// A firmware release available for a device
    /// </summary>
    [DebuggerDisplay("{Name} v{Release.Major}.{Release.Minor} Beta: {Release.IsBeta}")]
    public sealed class DeviceFirmwareRelease
    {
        internal DeviceFirmwareRelease(string name, DeviceUpdates.FirmwareRelease release)
        {
            this.Name = name;

            this.Release = release;
        }
        
        public string Name { get; }

        public DeviceUpdates.FirmwareRelease Release { get; }

        public string ReleaseNotePath { get; internal set; }
    }
}
