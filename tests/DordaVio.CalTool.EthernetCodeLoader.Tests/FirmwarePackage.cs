using System.IO;
using System.IO.Packaging;
using Qualefen.Chp.CodePackage;

namespace DordaVio.CalTool.EthernetCodeLoader.Tests
{
    /// <summary>
    /// A code package of one code file, Main 1.2.0.0 for the CODE section, with the metadata of the device stand-in
    /// (StandIn 1.0), as the packaging tool makes it. The shell tests compile this file too.
    /// </summary>
    internal static class FirmwarePackage
    {
        public static string Save(string folder, byte[] code)
        {
            File.WriteAllBytes(Path.Combine(folder, "Main.bin"), code);
            using (var metadata = Package.Open(Path.Combine(folder, "StandIn.toolset"), FileMode.Create))
            {
                metadata.PackageProperties.Subject = "StandIn";
                metadata.PackageProperties.Revision = "1.0";
                metadata.PackageProperties.Version = "8.0";
            }
            var codeFile = new CodeFile { DisplayName = "Main", Path = "Main.bin", Section = "CODE" };
            codeFile.Content.Add(new Qualefen.Chp.CodePackage.Version { Number = "1.2.0.0" });
            var codeFiles = new CodeFiles();
            codeFiles.Content.Add(codeFile);
            var pcFiles = new PCFiles();
            pcFiles.Content.Add(new PCFile { DisplayName = "Metadata", Path = "StandIn.toolset", Verb = "open" });
            var manifest = new CodePackageManifest { Title = "Firmware", MinimumToolsetVersion = "8.0" };
            manifest.Content.Add(codeFiles);
            manifest.Content.Add(pcFiles);
            var packagePath = Path.Combine(folder, "Firmware" + Qualefen.Chp.CodePackage.CodePackage.FileExtensionWithPeriod);
            using (var package = Qualefen.Chp.CodePackage.CodePackage.Create(manifest, folder))
            {
                package.Save(packagePath);
            }
            return packagePath;
        }
    }
}
