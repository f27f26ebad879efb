using System.IO;
using Xunit;

namespace Qualefen.Chp.CodePackage.Tests
{
    public class DeviceFirmwareInfoTests
    {
        [Fact]
        public void SavedFirmwareInfoReadsBack()
        {
            DeviceFirmwareInfo info = new DeviceFirmwareInfo("ECU_A0001", new System.Version(1, 2, 3));
            info.Add("ECU_A0001_v1");
            info.Add("C1043", "1.0.5");
            string path = Path.GetTempFileName();
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
                {
                    info.Save(writer);
                }

                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    DeviceFirmwareInfo read = new DeviceFirmwareInfo(reader);
                    Assert.Equal("ECU_A0001", read.DeviceName);
                    Assert.Equal(new System.Version(1, 2, 3), read.DeviceVersion);
                    Assert.Equal(new[] { "ECU_A0001_v1" }, read.CompatibleDeviceNames);
                    Assert.Equal("1.0.5", read.FirmwareComponents["C1043"]);
                    Assert.True(read.IsReadOnly);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void NewerPersistenceVersionIsRefused()
        {
            MemoryStream stream = new MemoryStream();
            new BinaryWriter(stream).Write(2);
            stream.Position = 0;

            Assert.ThrowsAny<IOException>(() => new DeviceFirmwareInfo(new BinaryReader(stream)));
        }
    }
}
