namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade.DeviceUpdates
{
    using System.Diagnostics;

    /// <summary>
    ///    AdditionalItem
    /// </summary>
    [DebuggerDisplay("{Location}")]
    public class AdditionalItem
    {
        /// <summary>
        ///    Location
        /// </summary>
        public string Location { get; set; }
    }
}
