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

        /// <summary>
        /// Mono checks a file's sharing only after open() has made it, so the cache's watcher, opening each new
        /// info file, can come in between and fail the CreateNew of Update (a Mono-only race: on .NET the create
        /// and its share check are one step, and .NET ignores this variable). Update is under test, not the watcher.
        /// </summary>
        private static MetadataCache OpenWithoutMonoWatcher(string cacheFolder, IDeviceNameCache names)
        {
            string watcher = Environment.GetEnvironmentVariable("MONO_MANAGED_WATCHER");
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
            try
            {
                return new MetadataCache(cacheFolder, false, new ChannelDatabase(), names, null);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", watcher);
            }
        }

        [Fact]
        public void AnAutoCodingKeyReadBackFromItsBytesKeepsItsBaseKey()
        {
            var key = new MetadataKey("Logger@Car", new Version(MetadataKey.CombineMetadataAndModelVersion(2, 3), 1, 0, 7));
            var stream = new MemoryStream();
            key.Serialize(new BinaryWriter(stream));
            stream.Position = 0;

            var read = new MetadataKey(new BinaryReader(stream));

            Assert.Equal(key.ToString(), read.ToString());
            Assert.Equal(new MetadataKey("Logger", new Version(2, 1, 0, 7)), read.BaseMetadataKey, MetadataKeyEqualityComparer.Instance);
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
                using (var cache = OpenWithoutMonoWatcher(folder.Combine("cache"), names))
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
