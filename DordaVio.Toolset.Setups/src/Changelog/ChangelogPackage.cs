using System;
using System.Collections.Generic;
using System.IO;
using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups.Changelog
{
    /// <summary>
    ///   Represents a changelog package that can be persisted.
    /// </summary>
    internal sealed class ChangelogPackage : IChangelog
    {
        /// <summary>
        ///   The current package version emitted by this release.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        ///   Initializes a new instance of the <see cref="ChangelogPackage" /> class.
        /// </summary>
        public ChangelogPackage()
        {
            // A new package starts with blank pending entries and empty logs, so Write always has
            // pending entries to write.
            PendingManufacturerEntry = new ManufacturerChangelogEntry(0, 0);
            PendingUserEntry = new ChangelogEntry(0, 0);
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="ChangelogPackage" /> class.
        /// </summary>
        /// <param name="changelog">The changelog the package is based on.</param>
        /// <param name="clearUserEntries">Indicates whether the user entries are left out.</param>
        public ChangelogPackage(IChangelog changelog, bool clearUserEntries)
        {
            if (changelog == null)
                throw new ArgumentNullException(nameof(changelog));

            // The manufacturer part is always carried over. Only the user part depends on
            // clearUserEntries.
            PendingManufacturerEntry = changelog.PendingManufacturerEntry;

            // The entries are added to this package's own list, so later changes to the source's
            // log list do not show up here.
            m_manufacturerLog.AddRange(changelog.ManufacturerLog);

            // When user entries are left out, the user pending entry is blank and the user log
            // stays empty.
            if (clearUserEntries)
                PendingUserEntry = new ChangelogEntry(0, 0);
            else
            {
                PendingUserEntry = changelog.PendingUserEntry;
                m_userLog.AddRange(changelog.UserLog);
            }
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="ChangelogPackage" /> class.
        /// </summary>
        /// <param name="changelog">The changelog the package is based on.</param>
        public ChangelogPackage(IChangelog changelog)
            : this(changelog, false)
        {
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="ChangelogPackage" /> class.
        /// </summary>
        /// <param name="pendingManufacturerEntry">The pending changelog entry of the manufacturer.</param>
        /// <param name="pendingUserEntry">The pending changelog entry of the user.</param>
        /// <param name="manufactureLog">The log of the manufacturer changelog change sets.</param>
        /// <param name="userLog">The log of the user changelog change sets.</param>
        private ChangelogPackage(ManufacturerChangelogEntry pendingManufacturerEntry, ChangelogEntry pendingUserEntry,
                                 List<ManufacturerChangelogEntry> manufactureLog, List<ChangelogEntry> userLog)
        {
            PendingManufacturerEntry = pendingManufacturerEntry;
            PendingUserEntry = pendingUserEntry;
            // The lists are taken as given rather than copied. Read passes freshly built lists
            // that nothing else holds.
            m_manufacturerLog = manufactureLog ?? throw new ArgumentNullException(nameof(manufactureLog));
            m_userLog = userLog ?? throw new ArgumentNullException(nameof(userLog));
        }

        /// <summary>
        ///   The log of the manufacturer changelog change sets.
        /// </summary>
        private readonly List<ManufacturerChangelogEntry> m_manufacturerLog = new List<ManufacturerChangelogEntry>();

        /// <summary>
        ///   Gets the pending changelog entry of the manufacturer.
        /// </summary>
        public ManufacturerChangelogEntry PendingManufacturerEntry { get; }

        /// <summary>
        ///   Gets the log of the manufacturer changelog change sets.
        /// </summary>
        public IEnumerable<ManufacturerChangelogEntry> ManufacturerLog => m_manufacturerLog;

        /// <summary>
        ///   The log of the user changelog change sets.
        /// </summary>
        private readonly List<ChangelogEntry> m_userLog = new List<ChangelogEntry>();

        /// <summary>
        ///   Gets the pending changelog entry of the user.
        /// </summary>
        public ChangelogEntry PendingUserEntry { get; }

        /// <summary>
        ///   Gets the log of the user changelog entries.
        /// </summary>
        public IEnumerable<ChangelogEntry> UserLog => m_userLog;

        /// <summary>
        ///   Reads a setup changelog package from the <paramref name="reader" />.
        /// </summary>
        /// <param name="reader">The reader from which the changelog package is read.</param>
        public static ChangelogPackage Read(BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            // Only newer versions are rejected. Any value up to the current one is read with the
            // current layout.
            var version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new PersistenceVersionTooNewException(Resources.PersistenceToolsetVersionTooNew);

            // The read order must match Write exactly: version, pending manufacturer entry,
            // pending user entry, then each log as a count followed by its entries.
            var manufacturerEntry = new ManufacturerChangelogEntry(reader);
            var entry = new ChangelogEntry(reader);

            // The count also sets the list capacity, so a negative count makes the List
            // constructor throw ArgumentOutOfRangeException.
            var count = reader.ReadInt32();
            var manufacturerLog = new List<ManufacturerChangelogEntry>(count);

            List<ChangelogEntry> userLog;

            for (var i = 0; i < count; i++)
                manufacturerLog.Add(new ManufacturerChangelogEntry(reader));

            count = reader.ReadInt32();
            userLog = new List<ChangelogEntry>(count);

            for (var i = 0; i < count; i++)
                userLog.Add(new ChangelogEntry(reader));

            return new ChangelogPackage(manufacturerEntry, entry, manufacturerLog, userLog);
        }

        /// <summary>
        ///   Writes the changelog package to the <paramref name="writer" />.
        /// </summary>
        /// <param name="writer">The writer to which the changelog package is written.</param>
        public void Write(BinaryWriter writer)
        {
            // Always writes the current version, so data written here passes the version check in
            // Read of the same release.
            writer.Write(s_currentVersion);

            PendingManufacturerEntry.Write(writer);
            PendingUserEntry.Write(writer);

            // Each log is prefixed with its Int32 count. For two entries, Read gets 2 and then
            // loops twice.
            writer.Write(m_manufacturerLog.Count);
            foreach (var manufacturerEntry in m_manufacturerLog)
                manufacturerEntry.Write(writer);

            writer.Write(m_userLog.Count);
            foreach (var userEntry in m_userLog)
                userEntry.Write(writer);
        }
    }
}
