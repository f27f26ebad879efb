using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.IO.Packaging;
using System.Reflection;
using System.Resources;
using DordaVio.Toolset.Ethernet.CodeLoading;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Nodes;
using Qualefen.Chp.CodePackage;
using Xunit;
using Version = System.Version;

namespace DordaVio.Toolset.MetadataInstaller.Tests
{
    public sealed class InstallerTests : IDisposable
    {
        // Each run gets a home of its own: on Mono the stores follow XDG_DATA_HOME (local application data)
        // and the code package folder follows XDG_CONFIG_HOME (application data).
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "mi014-" + Guid.NewGuid().ToString("N"));
        private readonly MetadataKey m_key = new MetadataKey("Logger", new Version(2, 1, 0, 7));

        public InstallerTests()
        {
            Directory.CreateDirectory(Path.Combine(m_root, "files"));
            File.WriteAllText(Path.Combine(m_root, "files", "Device.xml"), "<Device />");
        }

        private string RootStore => Path.Combine(m_root, "data", ApplicationDetails.RootStoreName, ApplicationDetails.ShortVersion);

        private string SetupsStore => Path.Combine(RootStore, "Setups");

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }

        // A code package of one code file and the metadata package as a PC file opened with "open".
        private string SaveFirmwarePackage()
        {
            string codeFolder = Directory.CreateDirectory(Path.Combine(m_root, "code")).FullName;
            File.WriteAllBytes(Path.Combine(codeFolder, "Main.bin"), new byte[] { 1, 2, 3 });
            WriteMetadataPackage(Path.Combine(codeFolder, "Car.toolset"), m_key, false);
            CodeFile codeFile = new CodeFile { DisplayName = "Main", Path = "Main.bin", Section = "CODE" };
            codeFile.Content.Add(new Qualefen.Chp.CodePackage.Version { Number = "1.0" });
            CodeFiles codeFiles = new CodeFiles();
            codeFiles.Content.Add(codeFile);
            PCFiles pcFiles = new PCFiles();
            pcFiles.Content.Add(new PCFile { DisplayName = "Metadata", Path = "Car.toolset", Verb = "open" });
            CodePackageManifest manifest = new CodePackageManifest { Title = "Firmware", MinimumToolsetVersion = "1.0" };
            manifest.Content.Add(codeFiles);
            manifest.Content.Add(pcFiles);
            string packagePath = Path.Combine(m_root, "Firmware.code");
            using (Qualefen.Chp.CodePackage.CodePackage package = Qualefen.Chp.CodePackage.CodePackage.Create(manifest, codeFolder))
            {
                package.Save(packagePath);
            }
            return packagePath;
        }

        [Fact]
        public void CodePackageLandsInTheCodePackageCacheAndItsMetadataInTheMetadataCache()
        {
            string packagePath = SaveFirmwarePackage();

            Run(packagePath);

            Assert.Equal(File.ReadAllBytes(packagePath), File.ReadAllBytes(Path.Combine(m_root, "config", CodePackageCache.StoreName, "Firmware.code")));
            Assert.True(IsCached(m_key));
        }

        [Fact]
        public void CodePackageWithMetadataPartsAndNoVersionLandsInTheCodePackageCache()
        {
            string packagePath = SaveFirmwarePackage();
            // A package with parts under /Metadata/ may leave its version out: the Toolset takes 2.0.
            using (Package package = Package.Open(packagePath, FileMode.Open, FileAccess.ReadWrite))
            {
                package.CreatePart(new Uri("/Metadata/Notes.txt", UriKind.Relative), "text/plain");
                package.PackageProperties.Version = null;
            }

            Run(packagePath);

            Assert.Equal(File.ReadAllBytes(packagePath), File.ReadAllBytes(Path.Combine(m_root, "config", CodePackageCache.StoreName, "Firmware.code")));
        }

        [Fact]
        public void WatchPageLandsInTheSettingsStore()
        {
            string pagePath = Path.Combine(m_root, "Engine.twp");
            File.WriteAllText(pagePath, "page");

            Run(pagePath);

            Assert.Equal("page", File.ReadAllText(Path.Combine(RootStore, "Settings", "Engine.twp")));
        }

        [Fact]
        public void ToolsetPackageLandsInTheMetadataCacheAndItsSetupInTheSetupsStore()
        {
            string packagePath = Path.Combine(m_root, "Car.toolset");
            WriteMetadataPackage(packagePath, m_key, true);

            Run(packagePath);

            Assert.True(IsCached(m_key));
            Assert.Equal(File.ReadAllBytes(packagePath), File.ReadAllBytes(Path.Combine(SetupsStore, "Car.toolset")));
        }

        [Fact]
        public void FileWithNoExtensionIsReportedAsSuch()
        {
            string path = Path.Combine(m_root, "README");
            File.WriteAllText(path, "text");
            Assembly program = Assembly.Load("DordaVio.Toolset.MetadataInstaller");

            program.EntryPoint.Invoke(null, new object[] { new[] { path, "/s" } });

            var errors = (List<string>)program.GetType("DordaVio.Toolset.MetadataInstaller.Program").GetField("m_errors", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string text = new ResourceManager("DordaVio.Toolset.MetadataInstaller.MetadataInstallerResources", program).GetString("NoFileExtension");
            Assert.Contains(string.Format(CultureInfo.CurrentCulture, text, path), errors);
        }

        [Fact]
        public void PublicMetadataIsCachedWithoutASetup()
        {
            var key = new MetadataKey("Public", new Version(1, 0, 0, 1));
            string packagePath = Path.Combine(m_root, "Public.toolset");
            WriteMetadataPackage(packagePath, key, false);

            Run(packagePath);

            Assert.True(IsCached(key));
            Assert.Empty(Directory.GetFiles(SetupsStore));
        }

        [Fact]
        public void TheStandInsMetadataIsInstalledAndASetupWithAMathChannelCompilesForIt()
        {
            var key = new MetadataKey("StandIn", new Version(1, 0, 0, 0));
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DordaVio.Toolset.MetadataInstaller.exe");

            // The package that stubs/StandInMetadata.Package made, beside the tests.
            Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandIn" + MetadataPackage.FileExtensionWithPeriod));

            // The metadata context looks for the Toolset's assemblies in the folder of the program that uses the metadata
            // (its entry assembly): here the installer, run in this application domain with nothing to install.
            AppDomain.CurrentDomain.ExecuteAssembly(program);
            string folder = Path.Combine(RootStore, "..", ".Toolset", ApplicationDetails.ShortVersion, MetadataCache.StoreName);
            using (var names = new DeviceNameCache(Path.Combine(m_root, "names.bin")))
            using (var channels = new ChannelDatabase())
            using (var options = new DiagnosticOptions(Path.Combine(m_root, "diagnostics.bin")))
            using (var cache = new MetadataCache(folder, false, channels, names, options))
            {
                cache.DoCallback(key, () => { });
                using (var setup = new SetupPackage(Path.Combine(m_root, "Math" + MetadataPackage.FileExtensionWithPeriod), SetupPackage.GetDeviceFromConfiguration()))
                using (var store = new MemoryBackedDataSetStore())
                {
                    setup.Setup.SetupNodes.OfType<MathNode>().Single().Channels.Add("Speed", MathNode.MathChannelType).Function.Equation = "1";
                    setup.SaveToCurrentPackage();

                    // An error (e.g. a core functionality that the device does not enable) would stop the compile.
                    Assert.Empty(setup.Setup.ValidationResults.Where(result => result.Severity >= Setups.ValidationSeverity.Error).Select(result => result.Description));
                    bool success = false;
                    SetupCompiler.CompileSetup(setup.Setup, store, null, ref success);
                    Assert.True(success);
                }
            }
        }

        [Fact]
        public void SetupInstalledAgainIsKeptBesideTheFirst()
        {
            string packagePath = Path.Combine(m_root, "Car.toolset");
            WriteMetadataPackage(packagePath, m_key, true);

            Run(packagePath);
            Run(packagePath);

            string[] setups = Array.ConvertAll(Directory.GetFiles(SetupsStore), Path.GetFileName);
            Array.Sort(setups, StringComparer.Ordinal);
            Assert.Equal(new[] { "Car.toolset", "Car1.toolset" }, setups);
        }

        private void WriteMetadataPackage(string path, MetadataKey key, bool withSetup)
        {
            MetadataPackage.Create(path, Path.Combine(m_root, "files"), key, "Logger X", true, null);
            if (withSetup)
            {
                // A setup file is a metadata package that names its setup, as SetupPackage writes it.
                using (Package package = Package.Open(path, FileMode.Open, FileAccess.ReadWrite))
                {
                    package.PackageProperties.Identifier = Guid.NewGuid().ToString();
                }
            }
        }

        private bool IsCached(MetadataKey key)
        {
            string folder = Path.Combine(RootStore, "..", ".Toolset", ApplicationDetails.ShortVersion, MetadataCache.StoreName);
            using (var names = new DeviceNameCache(Path.Combine(m_root, "names.bin")))
            using (var cache = new MetadataCache(folder, false, new ChannelDatabase(), names, null))
            {
                return cache.ContainsSpecificMetadata(key);
            }
        }

        private void Run(string file)
        {
            Installer.Run(file, Path.Combine(m_root, "home"), Path.Combine(m_root, "data"), Path.Combine(m_root, "config"));
        }
    }
}
