using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using Xunit;

namespace Qualefen.Chp.CodePackage.Tests
{
    public sealed class CodePackageTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "CodePackageTests_" + Guid.NewGuid().ToString("N"));

        public CodePackageTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void SavedPackageLoadsBackWithTheSameContents()
        {
            string packagePath = SavePackage(WriteCodeFile("Main", "Main.bin", new byte[] { 1, 2, 3 }, "1.2.0.0"), WriteCodeFile("Boot", "Boot.bin", new byte[] { 4, 5 }, "2.0"));

            using (Stream stream = File.OpenRead(packagePath))
            {
                Assert.True(CodePackage.TryLoad(stream, new System.Version(9, 0), out CodePackage package, out System.Version minimumToolsetVersion));
                using (package)
                {
                    Assert.Equal(new System.Version(8, 0), minimumToolsetVersion);
                    Assert.Equal("Firmware", package.Manifest.Title);
                    Assert.Equal(new[] { "Main", "Boot" }, package.Manifest.CodeFiles.Select(f => f.DisplayName));
                    Assert.Equal("1.2.0.0", ((CodeFile)package.Manifest.CodeFiles[0]).Version.Number);
                    Assert.Equal(new byte[] { 4, 5 }, ReadAll(package.GetCodeStream(package.Manifest.CodeFiles[1])));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(m_folder, "Car.toolset")), ReadAll(package.GetPCFileStream(package.Manifest.PCFiles.Single())));
                    Assert.Equal("ECU_A0001", package.Properties.MetadataName);
                    Assert.Equal(new System.Version(1, 2, 3), package.Properties.MetadataVersion);
                }
            }
        }

        [Fact]
        public void LoadedManifestWithoutCodeFileVersionReportsCriticalIssue()
        {
            string packagePath = SavePackage(WriteCodeFile("Main", "Main.bin", new byte[] { 1 }, null));

            using (Stream stream = File.OpenRead(packagePath))
            {
                Assert.True(CodePackage.TryLoad(stream, new System.Version(9, 0), out CodePackage package, out _));
                using (package)
                {
                    ValidationContext context = new CodePackageManifestValidator((CodePackageManifest)package.Manifest).Validate();

                    ValidationIssue issue = Assert.Single(context.Issues);
                    Assert.Equal(ValidationSeverity.Critical, issue.Severity);
                    Assert.StartsWith("CodeFile \"Main\": No Version element found", issue.Information);
                }
            }
        }

        [Fact]
        public void PackageNeedingNewerToolsetDoesNotLoad()
        {
            string packagePath = SavePackage(WriteCodeFile("Main", "Main.bin", new byte[] { 1 }, "1.0"));

            using (Stream stream = File.OpenRead(packagePath))
            {
                Assert.False(CodePackage.TryLoad(stream, new System.Version(7, 9), out CodePackage package, out System.Version minimumToolsetVersion));
                Assert.Null(package);
                Assert.Equal(new System.Version(8, 0), minimumToolsetVersion);
            }
        }

        [Fact]
        public void SavedPackageWithoutMetadataPackageLoadsBackWithTheManifestsProperties()
        {
            File.WriteAllBytes(Path.Combine(m_folder, "Os.bin"), new byte[] { 1, 2 });
            CodeFiles files = new CodeFiles();
            files.Content.Add(new CodeFile { DisplayName = "OS", Path = "Os.bin", Section = "OS" });
            CodePackageManifest manifest = new CodePackageManifest { Title = "Firmware", Description = "Operating system only", MinimumToolsetVersion = "8.0" };
            manifest.Content.Add(files);
            string packagePath = Path.Combine(m_folder, "Firmware.code");
            using (CodePackage package = CodePackage.Create(manifest, m_folder))
            {
                package.Save(packagePath);
            }

            using (Stream stream = File.OpenRead(packagePath))
            {
                Assert.True(CodePackage.TryLoad(stream, new System.Version(9, 0), out CodePackage package, out System.Version minimumToolsetVersion));
                using (package)
                {
                    Assert.Equal(new System.Version(8, 0), minimumToolsetVersion);
                    Assert.Equal("Operating system only", package.Properties.Description);
                    Assert.Null(package.Properties.MetadataName);
                }
            }
        }

        private CodeFile WriteCodeFile(string displayName, string fileName, byte[] contents, string version)
        {
            File.WriteAllBytes(Path.Combine(m_folder, fileName), contents);
            CodeFile codeFile = new CodeFile { DisplayName = displayName, Path = fileName, Section = "CODE" };
            if (version != null)
            {
                codeFile.Content.Add(new Version { Number = version });
            }

            return codeFile;
        }

        private string SavePackage(params CodeFile[] codeFiles)
        {
            // The PC file is a metadata package; its header gives the code package's properties.
            using (Package metadata = Package.Open(Path.Combine(m_folder, "Car.toolset"), FileMode.Create))
            {
                metadata.PackageProperties.Subject = "ECU_A0001";
                metadata.PackageProperties.Revision = "1.2.3";
                metadata.PackageProperties.Version = "8.0";
            }

            CodePackageManifest manifest = new CodePackageManifest { Title = "Firmware", Description = "Two code files", MinimumToolsetVersion = "8.0" };
            CodeFiles files = new CodeFiles();
            foreach (CodeFile codeFile in codeFiles)
            {
                files.Content.Add(codeFile);
            }

            PCFiles pcFiles = new PCFiles();
            pcFiles.Content.Add(new PCFile { DisplayName = "Setup", Path = "Car.toolset", Verb = "open" });
            manifest.Content.Add(files);
            manifest.Content.Add(pcFiles);

            string packagePath = Path.Combine(m_folder, "Firmware.code");
            using (CodePackage package = CodePackage.Create(manifest, m_folder))
            {
                package.Save(packagePath);
            }

            return packagePath;
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (stream)
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
