using System;
using System.Diagnostics;
using System.IO;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.Communication;
using Qualefen.Chp.FirmwareUpdate;
using Xunit;

namespace DordaVio.CalTool.DeviceFirmwareInfoLoader.Tests
{
    public class LoaderTests : IDisposable
    {
        // The program keeps its caches under <ApplicationData>/Qualefen/CalTool; on Mono the
        // application data folder follows XDG_CONFIG_HOME, which each run points at a fresh folder.
        readonly string m_root = Path.Combine(Path.GetTempPath(), "ctdi-" + Guid.NewGuid().ToString("N"));

        string Store => Path.Combine(m_root, "Qualefen", "CalTool");

        public void Dispose()
        {
            if (Directory.Exists(m_root))
                Directory.Delete(m_root, true);
        }

        string Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DordaVio.CalTool.DeviceFirmwareInfoLoader.exe");
            var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = m_root;
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void LoadingACtdiFillsBothCaches()
        {
            Directory.CreateDirectory(m_root);
            var info = new DeviceFirmwareInfo("ECU_A0001", new System.Version(2, 3));
            info.Add("ECU_A0001_v1");
            info.Add("ECU_A0001_v2");
            info.Add("C1043", "Boot");
            info.Add("C1044", "Application");
            var path = Path.Combine(m_root, "device.ctdi");
            using (var writer = new BinaryWriter(File.Create(path)))
                info.Save(writer);

            Run(path);

            using (var compatibility = new FirmwareCompatibilityCache(Path.Combine(Store, "Compatibility.bin")))
            {
                Assert.True(compatibility.IsFirmwareCompatible("ECU_A0001_v1", new System.Version(2, 3), "ECU_A0001"));
                Assert.True(compatibility.IsFirmwareCompatible("ECU_A0001_v2", new System.Version(2, 3), "ECU_A0001"));
            }
            using (var components = new FirmwareComponentCache(Path.Combine(Store, "Components.bin")))
            {
                Assert.Equal("Boot", components.ObtainComponentNameFromProductNumber("C1043"));
                Assert.Equal("Application", components.ObtainComponentNameFromProductNumber("C1044"));
            }
        }

        [Theory]
        [InlineData("device.txt", null, "Invalid file extension: .txt. Expected: .ctdi")]
        [InlineData("missing.ctdi", null, "does not exist.")]
        [InlineData("device.ctdi", "second.ctdi", "Incorrect number of arguments: 2.")]
        public void ARejectedCommandLineIsReportedAndWritesNothing(string file, string second, string message)
        {
            Directory.CreateDirectory(m_root);
            File.WriteAllText(Path.Combine(m_root, "device.txt"), "x");
            File.WriteAllText(Path.Combine(m_root, "device.ctdi"), "x");
            var args = second == null ? new[] { Path.Combine(m_root, file) } : new[] { Path.Combine(m_root, file), Path.Combine(m_root, second) };

            Assert.Contains(message, Run(args));
            Assert.False(File.Exists(Path.Combine(Store, "Compatibility.bin")));
            Assert.False(File.Exists(Path.Combine(Store, "Components.bin")));
        }
    }
}
