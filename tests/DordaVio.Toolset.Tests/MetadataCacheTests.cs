using System;
using System.Collections.Generic;
using System.IO;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using Xunit;

namespace DordaVio.Toolset.Tests
{
    public class MetadataCacheTests
    {
        private sealed class DeviceNames : IDeviceNameCache
        {
            public readonly Dictionary<string, string> Names = new Dictionary<string, string>();

            public void Add(string metadataName, string deviceName, IEnumerable<string> ancillaryDeviceNames) => Names[metadataName] = deviceName;

            public string GetDeviceName(string metadataName) => Names[metadataName];

            public IEnumerable<string> GetAncillaryDeviceNames(string name) => null;

            public event EventHandler CacheUpdated;
        }

        [Fact]
        public void AnInstalledMetadataPackageIsFoundAgainByItsKey()
        {
            using (var folder = new TempFolder())
            {
                string metadataFiles = Directory.CreateDirectory(folder.Combine("files")).FullName;
                File.WriteAllText(Path.Combine(metadataFiles, "Device.xml"), "<Device />");
                string packagePath = folder.Combine("Logger" + MetadataPackage.FileExtensionWithPeriod);
                var key = new MetadataKey("Logger", new Version(2, 1, 0, 7));
                MetadataPackage.Create(packagePath, metadataFiles, key, "Logger X", true, null);

                var names = new DeviceNames();
                using (var cache = new MetadataCache(folder.Combine("cache"), false, new ChannelDatabase(), names, null))
                {
                    Assert.False(cache.ContainsSpecificMetadata(key));

                    using (var package = MetadataPackage.OpenRead(packagePath))
                    {
                        cache.Update(package);
                    }

                    Assert.True(cache.ContainsSpecificMetadata(key));
                    Assert.Contains(key, cache.GetCachedMetadataKeys(), MetadataKeyEqualityComparer.Instance);
                    Assert.True(cache.GetIsLittleEndian(key));
                    Assert.Equal("Logger X", names.Names["Logger"]);
                    using (var reader = new StreamReader(cache.GetStreamForCachedPackagePart(key, "Device.xml")))
                    {
                        Assert.Equal("<Device />", reader.ReadToEnd());
                    }
                }
            }
        }
    }
}
