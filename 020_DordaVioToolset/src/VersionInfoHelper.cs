using System.Globalization;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Formats version numbers for display and for file names.
    /// </summary>
    public static class VersionInfoHelper
    {
        /// <summary>
        /// Formats the four parts of a version, e.g. "2.3.0.14".
        /// </summary>
        public static string FormatFullVersionNumber(int major, int minor, int build, int revision)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", major, minor, build, revision);
        }
    }
}
