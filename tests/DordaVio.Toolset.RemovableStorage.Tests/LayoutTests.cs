using System;
using System.IO;
using System.Linq;
using DordaVio;
using Xunit;

namespace DordaVio.Toolset.RemovableStorage.Tests
{
	public sealed class LayoutTests
	{
		[Fact]
		public void ChunkWithABadChecksumOrAnotherFilesInitCodeIsNotTaken()
		{
			var bytes = new byte[3 * 512];
			var stream = new MemoryStream(bytes);
			var info = new OutingRecordInformation { OutingNumber = 7 };
			new OutingRecordChunk(512, 1, 99, 4, 0, "ECU", 1, info).Write(new ByteStreamWriter(stream));
			var reader = new ByteStreamReader(stream);

			Assert.Equal(7u, new OutingRecordChunk(512, 1, 99, reader).OutingInfo.OutingNumber);
			OutingRecordChunk otherFile = new OutingRecordChunk(512, 1, 100, reader);
			Assert.True(otherFile.IsChecksumValid);
			Assert.Null(otherFile.DeviceName);

			bytes[512 + 100] ^= 1;
			Assert.False(new OutingRecordChunk(512, 1, 99, reader).IsChecksumValid);
		}

		[Fact]
		public void FileTooSmallForItsRecordsIsRefused()
		{
			using (var folder = new TempFolder())
			{
				// 16 chunks cannot hold 2 setup record, 8 setup data and 8 outing record chunks besides the header.
				string configFile = folder.Write("layout.rls", "<RemovableStorage><Device Name='ECU' StorageAllocation='Fixed' FixedSizeInGiB='0.00006103515625' " +
				                                               "SetupRecordChunks='2' SetupDataChunks='8' StandardOutingRecords='8' /></RemovableStorage>");
				DeviceConfiguration configuration = new DeviceConfigurationCollection(configFile, 4096).DeviceConfigurations.Single();

				Assert.Equal(16u, configuration.AllocatedChunks);
				Assert.Throws<NotSupportedException>(() => new RemovableStorageFile(Path.Combine(folder.Path, "0.rlu"), configuration));
			}
		}

		[Fact]
		public void AutomaticConfigurationsShareWhatTheOthersLeave()
		{
			var configurations = new DeviceConfigurationCollection(1024 * 1024);
			DeviceConfiguration fixedSize = configurations.Add();
			fixedSize.StorageAllocationType = StorageAllocationType.Fixed;
			fixedSize.FixedSizeInGiB = 0.25;
			DeviceConfiguration share = configurations.Add();
			share.StorageAllocationType = StorageAllocationType.Percentage;
			share.Percentage = 50;
			DeviceConfiguration first = configurations.Add();
			DeviceConfiguration second = configurations.Add();

			// 1 GiB of 1 MiB chunks, less one chunk a file for the file system: 1020 chunks.
			configurations.UpdateChunkAllocation(4096, 1.0);

			Assert.Equal(256u, fixedSize.AllocatedChunks);
			Assert.Equal(510u, share.AllocatedChunks);
			Assert.Equal(127u, first.AllocatedChunks);
			Assert.Equal(127u, second.AllocatedChunks);
		}
	}
}
