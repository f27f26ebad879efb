// Makes the .toolset package of the device stand-in's metadata (stubs/StandInMetadata), as a device maker makes the
// metadata package of its device with 020's MetadataPackage: the metadata assembly and FirmwareComponents.xaml are
// the package's files. It is not part of the product; the build runs it (see the project file).
//
//   mono StandInMetadata.Package.exe StandIn.toolset
//
// Installed as any metadata package: mono DordaVio.Toolset.MetadataInstaller.exe StandIn.toolset /s

using System;
using System.IO;
using DordaVio.Toolset.Metadata;

namespace Stubs.StandInMetadata.Package
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: StandInMetadata.Package.exe <package" + MetadataPackage.FileExtensionWithPeriod + ">");
                return 2;
            }

            string files = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "StandInMetadata" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                string built = Path.GetDirectoryName(typeof(Metadata).Assembly.Location);
                foreach (string file in new[] { Path.GetFileName(typeof(Metadata).Assembly.Location), "FirmwareComponents.xaml" })
                {
                    File.Copy(Path.Combine(built, file), Path.Combine(files, file));
                }

                MetadataPackage.Create(args[0], files, Metadata.Key, Metadata.DeviceName, Metadata.IsLittleEndian, null);
            }
            finally
            {
                Directory.Delete(files, true);
            }

            return 0;
        }
    }
}
