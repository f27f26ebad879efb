using System.Diagnostics;
using System.IO;
using Xunit;

namespace DordaVio.Toolset.MetadataInstaller.Tests
{
    // The shell's tests compile this file too.
    internal static class Installer
    {
        /// <summary>
        /// Runs the installer (014, beside the tests) silently on a file, as a user does, with the home and the local
        /// and roaming application data given (on Mono the stores follow XDG_DATA_HOME and the code package folder
        /// follows XDG_CONFIG_HOME), and checks that it succeeds.
        /// </summary>
        public static void Run(string file, string home, string localApplicationData, string applicationData)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(Installer).Assembly.Location), "DordaVio.Toolset.MetadataInstaller.exe");
            var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + file + "\" /s")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["HOME"] = home;
            startInfo.EnvironmentVariables["XDG_DATA_HOME"] = localApplicationData;
            startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = applicationData;
            // Mono checks a file's sharing only after open() has made it, so the metadata cache's watcher can open a
            // new info file in between and fail its CreateNew, leaving it empty (a Mono-only race; .NET ignores this).
            startInfo.EnvironmentVariables["MONO_MANAGED_WATCHER"] = "disabled";
            using (Process process = Process.Start(startInfo))
            {
                string errors = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.True(process.ExitCode == 0, errors);
            }
        }
    }
}
