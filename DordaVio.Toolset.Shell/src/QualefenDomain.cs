using System;

namespace DordaVio.Toolset.Shell
{
    /// <summary>
    /// Tells whether the Toolset runs on a machine of the maker's own (Qualefen) Windows domain, where beta
    /// updates, hidden channels and metadata downgrades are offered.
    /// </summary>
    internal static class QualefenDomain
    {
        private const string s_domainName = "Qualefen";

        /// <summary>
        /// Gets a value indicating whether the user is logged on to the Qualefen domain.
        /// </summary>
        public static bool IsOnQualefenDomain { get; } = string.Equals(Environment.UserDomainName, s_domainName, StringComparison.OrdinalIgnoreCase);
    }
}
