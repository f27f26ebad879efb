using System;
using System.Globalization;
using System.IO;
using System.Reflection;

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

        /// <summary>
        /// Formats the four parts of a version followed by a suffix when there is one, e.g. "2.3.0.14 Beta".
        /// </summary>
        public static string FormatFullVersionNumber(int major, int minor, int build, int revision, string suffix)
        {
            string version = FormatFullVersionNumber(major, minor, build, revision);
            return string.IsNullOrEmpty(suffix) ? version : version + " " + suffix;
        }
    

        /// <summary>
        /// Gets the version details of the program: see <see cref="GetVersionInfo"/>.
        /// </summary>
        public static void GetAppVersionInfo(out string version, out string versionType, out string versionDate, out string changeSet)
        {
            GetVersionInfo(Assembly.GetEntryAssembly() ?? typeof(VersionInfoHelper).Assembly, out version, out versionType, out versionDate, out changeSet);
        }

        /// <summary>
        /// Gets the version of the program and whether it is a beta build (its build configuration names a beta).
        /// </summary>
        public static void GetAppVersion(out Version version, out bool isBeta)
        {
            GetAppVersionInfo(out string versionText, out string versionType, out _, out _);
            version = new Version(versionText);
            isBeta = versionType.IndexOf("Beta", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Gets the version details of an assembly: its version, its build configuration (e.g.
        /// Release), the date of its file and the change set it was built from (the part of its
        /// informational version after '+'); a detail the assembly does not carry is empty.
        /// </summary>
        public static void GetVersionInfo(Assembly assembly, out string version, out string versionType, out string versionDate, out string changeSet)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            version = assembly.GetName().Version.ToString();
            versionType = assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? string.Empty;
            versionDate = string.IsNullOrEmpty(assembly.Location)
                ? string.Empty
                : File.GetLastWriteTimeUtc(assembly.Location).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
            int plus = informationalVersion.IndexOf('+');
            changeSet = plus < 0 ? string.Empty : informationalVersion.Substring(plus + 1);
        }
    }
}
