using System;
using System.IO;
using Xunit;

namespace Qualefen.Chp.Communication.Tests
{
    public sealed class FirmwareCompatibilityCacheTests : IDisposable
    {
        private readonly string m_directory = Path.Combine(Path.GetTempPath(), "compat-" + Guid.NewGuid().ToString("N"));
        private readonly string m_file;

        public FirmwareCompatibilityCacheTests()
        {
            Directory.CreateDirectory(m_directory);
            m_file = Path.Combine(m_directory, "compatibility.bin");
        }

        public void Dispose()
        {
            Directory.Delete(m_directory, true);
        }

        [Fact]
        public void CompatibilityLearntIsKeptForTheNextStart()
        {
            using (var cache = new FirmwareCompatibilityCache(m_file))
            {
                cache.Add("Logger_MK2", "Logger", new Version(1, 2));
            }

            bool reset = false;
            using (var cache = new FirmwareCompatibilityCache(m_file, () => reset = true))
            {
                Assert.False(reset);
                Assert.Equal("Logger", cache.ObtainCompatibleMetafileName("Logger_MK2"));
                Assert.True(cache.IsFirmwareCompatible("Logger_MK2", new Version(1, 5), "Logger"));
                Assert.False(cache.IsFirmwareCompatible("Logger_MK2", new Version(1, 1), "Logger"));
            }
        }

        [Fact]
        public void TruncatedFileIsDeletedAndReportedForRebuild()
        {
            File.WriteAllBytes(m_file, new byte[] { 3, 0, 0, 0, 5, 0, 0, 0, 1 });

            bool reset = false;
            using (new FirmwareCompatibilityCache(m_file, () => reset = true))
            {
                Assert.True(reset);
                Assert.False(File.Exists(m_file));
            }
        }
    }
}
