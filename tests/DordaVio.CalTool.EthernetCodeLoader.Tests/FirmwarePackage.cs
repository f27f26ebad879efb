using System;
using System.IO;
using System.IO.Packaging;
using Qualefen.Chp.CodePackage;

namespace DordaVio.CalTool.EthernetCodeLoader.Tests
{
    /// <summary>
    /// A code package of one code file, Main at a version for the CODE section, with a device's metadata package (the
    /// properties of StandIn 1.0 alone unless a package is given), as the packaging tool makes it. The shell tests compile
    /// this file too.
    /// </summary>
    internal static class FirmwarePackage
    {
        /// <summary>
        /// Code for product 7 (Main) at the version, in the device stand-in's layout of a code file (see
        /// stubs/Device/Program.cs): the mark, the product and the version the device reports once loaded, then the code.
        /// </summary>
        public static byte[] Code(System.Version version)
        {
            var code = new byte[20000];
            new Random(1).NextBytes(code);
            new byte[] { (byte)'S', (byte)'I', (byte)'F', (byte)'W', 0, 0, 0, 7, 0x10, (byte)version.Major, (byte)version.Minor, (byte)version.Build }.CopyTo(code, 0);
            return code;
        }

        public static string Save(string folder, byte[] code, string version = "1.2.0.0", string metadataPackage = null)
        {
            File.WriteAllBytes(Path.Combine(folder, "Main.bin"), code);
            var metadataPath = Path.Combine(folder, metadataPackage != null ? Path.GetFileName(metadataPackage) : "StandIn.toolset");
            if (metadataPackage != null)
            {
                File.Copy(metadataPackage, metadataPath, true);
            }
            else
            {
                using (var metadata = Package.Open(metadataPath, FileMode.Create))
                {
                    metadata.PackageProperties.Subject = "StandIn";
                    metadata.PackageProperties.Revision = "1.0";
                    metadata.PackageProperties.Version = "8.0";
                }
            }
            var codeFile = new CodeFile { DisplayName = "Main", Path = "Main.bin", Section = "CODE" };
            codeFile.Content.Add(new Qualefen.Chp.CodePackage.Version { Number = version });
            var codeFiles = new CodeFiles();
            codeFiles.Content.Add(codeFile);
            var pcFiles = new PCFiles();
            pcFiles.Content.Add(new PCFile { DisplayName = "Metadata", Path = Path.GetFileName(metadataPath), Verb = "open" });
            var manifest = new CodePackageManifest { Title = Path.GetFileNameWithoutExtension(metadataPath) + " Firmware", MinimumToolsetVersion = "8.0" };
            manifest.Content.Add(codeFiles);
            manifest.Content.Add(pcFiles);
            var packagePath = Path.Combine(folder, manifest.Title + Qualefen.Chp.CodePackage.CodePackage.FileExtensionWithPeriod);
            using (var package = Qualefen.Chp.CodePackage.CodePackage.Create(manifest, folder))
            {
                package.Save(packagePath);
            }
            return packagePath;
        }
    }
}
