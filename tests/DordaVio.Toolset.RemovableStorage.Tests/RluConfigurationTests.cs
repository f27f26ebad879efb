using System;
using System.IO;
using System.Linq;
using System.Threading;
using DordaVio.Toolset.RemovableStorage.Manager;
using Xunit;

namespace DordaVio.Toolset.RemovableStorage.Tests
{
	public sealed class RluConfigurationTests
	{
		[Fact]
		public void ConfigurationRunOnAFolderLeavesTheSettingsAndTheNumberedLoggingFiles()
		{
			using (var card = new TempFolder())
			using (var work = new TempFolder())
			{
				// 1 MiB and 0.5 MiB files of 4 KiB chunks.
				string configFile = work.Write("layout.rls",
					"<RemovableStorage>" +
					"<Device Name='ECU' StorageAllocation='Fixed' FixedSizeInGiB='0.0009765625' SetupRecordChunks='2' SetupDataChunks='16' StandardOutingRecords='8' />" +
					"<Device Name='Dash' StorageAllocation='Fixed' FixedSizeInGiB='0.00048828125' SetupRecordChunks='2' SetupDataChunks='8' StandardOutingRecords='4' ScrutineeringFraction='0.25' ScrutineeringOutingRecords='2' />" +
					"</RemovableStorage>");
				var configurations = new DeviceConfigurationCollection(configFile, 4096);

				// The folder stands for the root of the card that WMI would report on Windows.
				var device = new RemovableStorageDevice(new DeviceInfo(card.Path, new DriveInfo(card.Path), "Card", false, true, false, 1) { BlockSize = 4096 });
				using (var manager = new RemovableStorageManager())
				using (var operation = new RluConfigurationOperation(manager, null))
				{
					Assert.True(operation.ConfigureAsync(device, configurations, CancellationToken.None).Wait(TimeSpan.FromSeconds(60)));
				}

				var settings = new DeviceConfigurationCollection(Path.Combine(card.Path, "rlu.xml"), 4096);
				Assert.Equal(new[] { "ECU", "Dash" }, settings.DeviceConfigurations.Select(c => c.DeviceName));
				Assert.Equal(0.25, settings.DeviceConfigurations[1].ScrutineeringFraction);

				Assert.Equal(1024 * 1024, new FileInfo(Path.Combine(card.Path, "0.rlu")).Length);
				Assert.Equal(512 * 1024, new FileInfo(Path.Combine(card.Path, "1.rlu")).Length);
				using (var dash = new RemovableStorageFile(Path.Combine(card.Path, "1.rlu")))
				{
					Assert.Equal("Dash", dash.HeaderChunk.SourceDeviceInfo.DeviceName);
					Assert.Equal(new[] { LoggerType.Standard, LoggerType.Scrutineering }, dash.HeaderChunk.Loggers.Select(l => l.LoggerType).ToArray());
				}
			}
		}
	}
}
