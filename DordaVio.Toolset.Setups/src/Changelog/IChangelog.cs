using System.Collections.Generic;

namespace DordaVio.Toolset.Setups.Changelog
{
    /// <summary>
    /// Manufacturer and user entries are kept in separate logs, each with one pending entry not yet
    /// published.
    /// </summary>
    public interface IChangelog
    {
        /// <summary>
        /// Pending manufacturer entry that did not get published yet but can be committed.
        /// </summary>
        ManufacturerChangelogEntry PendingManufacturerEntry { get; }

        /// <summary>
        /// Manufacturer log
        /// </summary>
        IEnumerable<ManufacturerChangelogEntry> ManufacturerLog { get; }
     
        /// <summary>
        /// Pending user entry that did not get published yet but can be committed.
        /// </summary>
        ChangelogEntry PendingUserEntry { get; }

        /// <summary>
        /// Complete log of entries
        /// </summary>
        IEnumerable<ChangelogEntry> UserLog { get; }
    }
}
