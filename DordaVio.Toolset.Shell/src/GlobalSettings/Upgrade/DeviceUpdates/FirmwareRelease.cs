namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade.DeviceUpdates
{
    using System;
    using System.Diagnostics;

    /// <summary>
    ///    FirmwareRelease
    /// </summary>
    [DebuggerDisplay("{Major}.{Minor} Update {Update} Beta {IsBeta}")]
    public class FirmwareRelease
    {
        /// <summary>
        ///    Major
        /// </summary>
        public int Major { get; set; }

        /// <summary>
        ///    Minor
        /// </summary>
        public int Minor { get; set; }

        /// <summary>
        ///    Update
        /// </summary>
        public int Update { get; set; }

        /// <summary>
        ///    IsBeta
        /// </summary>
        public bool IsBeta { get; set; }

        /// <summary>
        ///    Date
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        ///    Location
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        ///    ToolsetMajorMinimum
        /// </summary>
        public int ToolsetMajorMinimum { get; set; }

        /// <summary>
        ///    ToolsetMinorMinimum
        /// </summary>
        public int ToolsetMinorMinimum { get; set; }
    }
}
