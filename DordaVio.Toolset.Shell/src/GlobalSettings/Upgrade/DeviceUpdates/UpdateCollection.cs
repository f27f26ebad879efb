namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade.DeviceUpdates
{
    using System.Collections.ObjectModel;
    using System.Diagnostics;

    /// <summary>
    ///    UpdateCollection
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public class UpdateCollection
    {
        /// <summary>
        ///    Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///    FirmwareReleases
        /// </summary>
        public Collection<FirmwareRelease> FirmwareReleases { get; set; } = new Collection<FirmwareRelease>();

        /// <summary>
        ///    AdditionalItems
        /// </summary>
        public Collection<AdditionalItem> AdditionalItems { get; set; } = new Collection<AdditionalItem>();
    }
}
