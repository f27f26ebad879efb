namespace DordaVio.Toolset.Setups.Changelog
{
    using System;
    using System.Linq;

    /// <summary>
    /// Implements a set of extension methods for changelogs.
    /// </summary>
    public static class IChangelogExtensions
    {
        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <param name="changelog">The changelog.</param>
        /// <returns>The version.</returns>
        /// <exception cref="System.ArgumentNullException">changelog</exception>
        public static int GetVersion(this IChangelog changelog)
        {
            // Changelog contents are not checked for null; only the changelog itself is.
            if (changelog == null)
            {
                throw new ArgumentNullException("changelog");
            }

            // An empty user log reports version 0.
            if (!changelog.UserLog.Any())
            {
                return 0;
            }

            // Entries are ordered by manufacturer version first, so the result is the user version
            // of the newest manufacturer release, not the largest user version overall. For
            // example, entries (1:5) and (2:1) give 1.
            return changelog.UserLog.OrderBy(x => x.ManufacturerVersion).ThenBy(x => x.Version).Last().Version;
        }

        /// <summary>
        /// Gets the manufacturer version.
        /// </summary>
        /// <param name="changelog">The changelog.</param>
        /// <returns>The manufacturer version.</returns>
        /// <exception cref="System.ArgumentNullException">changelog</exception>
        public static int GetManufacturerVersion(this IChangelog changelog)
        {
            if (changelog == null)
            {
                throw new ArgumentNullException("changelog");
            }

            // With no manufacturer entries the version is 0; Max would throw on an empty sequence.
            if (!changelog.ManufacturerLog.Any())
            {
                return 0;
            }

            return changelog.ManufacturerLog.Max(x => x.ManufacturerVersion);
        }
    }
}
