using System;
using System.IO;
using System.Linq;
using System.Threading;
using DordaVio.DataAccess;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.Ethernet.Tests;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups;
using Xunit;
using DordaVio.DataAccess.Tests;

namespace DordaVio.Toolset.RemovableStorage.Tests
{
	public sealed class OutingOffloadTests
	{
		private const uint s_chunkSize = 4096;
		private static readonly DateTime s_start = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

		[Fact]
		public void OutingLoggedOnACardIsReadBackAndOffloadedIntoADataFile()
		{
			using (var folder = new TempFolder())
			{
				string rluPath = FormatCard(folder);
				// The outing was logged with a setup whose one channel is "Speed", made for the device stand-in and
				// compiled as the send compiles it (the shell caches the PC private data set the compile made).
				var settings = new OffloadSettings(CompilePCPrivateStore(folder.Path, out Guid setupId));
				LogOuting(rluPath, setupId);

				string pdsPath = Path.Combine(folder.Path, "Run 3.pds");
				using (var options = new OffloadOptions(Path.Combine(folder.Path, "options.bin"), null, false))
				using (var card = new RemovableStorageFile(rluPath))
				{
					card.RefreshOutings(LoggerType.Standard, options, settings, CancellationToken.None);

					IOuting outing = Assert.Single(card.Outings);
					Assert.Equal(3, outing.OutingNumber);
					Assert.Equal(s_start, outing.StartTime);
					Assert.Equal(TimeSpan.FromSeconds(2), outing.Duration);

					Offload(outing, pdsPath);
				}

				Sta.Run(() =>
				{
					using (var data = new PdsFileReader())
					{
						data.Open(pdsPath);
						Assert.Equal(3, data.Reader.GetOutingInformation().OutingNumber);
						long[] times;
						Assert.Equal(new double[] { 1, 2, 3, 4 }, data.Reader.GetChannelData("Speed", out times));
						long start = s_start.ToPdsTicks();
						Assert.Equal(new[] { start, start + 5000000, start + 10000000, start + 15000000 }, times);
					}
				});
			}
		}

		[Fact]
		public void OffloadOfAnOutingWithABlockOfAnUnknownTypeCompletesWithoutAFile()
		{
			// A block type this toolset does not know, as a newer logger may write.
			AssertOffloadMakesNoFile((DataBlockType)2, rluPath => { });
		}

		[Fact]
		public void OffloadOfAnOutingWhoseCardIsGoneCompletesWithoutAFile()
		{
			// The card is taken out after its outings were listed.
			AssertOffloadMakesNoFile(DataBlockType.Channels, File.Delete);
		}

		[Fact]
		public void OutingDataReadToItsEndIsDisposedWithoutAnError()
		{
			using (var folder = new TempFolder())
			{
				string rluPath = FormatCard(folder);
				LogOuting(rluPath, Guid.NewGuid());
				HeaderChunk header;
				using (var card = new RemovableStorageFile(rluPath))
				{
					header = card.HeaderChunk;
				}
				var record = new OutingRecordChunk(s_chunkSize, 0, header.InitCode, 0, 0, "ECU", 42, new OutingRecordInformation());

				// The offload takes blocks until there are none, then disposes, as the read sets its last events.
				for (int i = 0; i < 1000; i++)
				{
					using (var data = new OutingData(rluPath, record, 0, 1, header.Loggers.Single(), progress => { }, new CancellationTokenSource()))
					{
						Assert.NotNull(data.WaitForNextDataBlock());
						Assert.NotNull(data.WaitForNextDataBlock());
						Assert.Null(data.WaitForNextDataBlock());
					}
				}
			}
		}

		/// <summary>
		/// Logs an outing on a card, lists it, hands the card's path to <paramref name="beforeOffload"/>,
		/// offloads the outing and checks that no data file is made.
		/// </summary>
		private static void AssertOffloadMakesNoFile(DataBlockType firstBlockType, Action<string> beforeOffload)
		{
			using (var folder = new TempFolder())
			{
				string rluPath = FormatCard(folder);
				var settings = new OffloadSettings(CompilePCPrivateStore(folder.Path, out Guid setupId));
				LogOuting(rluPath, setupId, firstBlockType);

				string pdsPath = Path.Combine(folder.Path, "Run 3.pds");
				using (var options = new OffloadOptions(Path.Combine(folder.Path, "options.bin"), null, false))
				using (var card = new RemovableStorageFile(rluPath))
				{
					card.RefreshOutings(LoggerType.Standard, options, settings, CancellationToken.None);

					IOuting outing = Assert.Single(card.Outings);
					beforeOffload(rluPath);
					Offload(outing, pdsPath);
				}
				Assert.False(File.Exists(pdsPath));
			}
		}

		/// <summary>
		/// Formats a card file in the folder with a layout of one device, as the RLU formatter does.
		/// </summary>
		private static string FormatCard(TempFolder folder)
		{
			string rluPath = Path.Combine(folder.Path, "0.rlu");
			string configFile = folder.Write("layout.rls",
				"<RemovableStorage><Device Name='ECU' StorageAllocation='Fixed' FixedSizeInGiB='0.0009765625' SetupRecordChunks='2' SetupDataChunks='32' StandardOutingRecords='4'>" +
				"<SetupFile Path='PC' /></Device></RemovableStorage>");
			using (var file = new RemovableStorageFile(rluPath, new DeviceConfigurationCollection(configFile, s_chunkSize).DeviceConfigurations[0]))
			{
				file.Save(total => { }, written => { }, CancellationToken.None);
			}
			return rluPath;
		}

		private static void Offload(IOuting outing, string pdsPath)
		{
			var completed = new ManualResetEventSlim();
			outing.OffloadCompleted += (sender, e) => completed.Set();
			outing.BeginOffload(pdsPath);
			Assert.True(completed.Wait(TimeSpan.FromSeconds(60)));
		}

		/// <summary>
		/// Writes what a logger writes for an outing: its record and two data chunks, the second channel block
		/// running on from the first chunk into the second.
		/// </summary>
		private static void LogOuting(string rluPath, Guid setupId, DataBlockType firstBlockType = DataBlockType.Channels)
		{
			using (var card = new RemovableStorageFile(rluPath))
			{
				HeaderChunk header = card.HeaderChunk;
				LoggerInfo logger = header.Loggers.Single();
				var outingInfo = new OutingRecordInformation { OutingNumber = 3, CreationTime = (uint)(s_start - Time.UnixEpoch).TotalSeconds, SetupGuid = setupId };
				card.WriteChunk(new OutingRecordChunk(s_chunkSize, logger.FirstOutingChunkIndex, header.InitCode, 0, 0, "ECU", 42, outingInfo));

				byte[] first = ChannelBlock(s_start.ToPdsTicks(), 1, 2);
				byte[] second = ChannelBlock(s_start.ToPdsTicks() + 10000000, 3, 4);
				card.WriteChunk(new OutingDataChunk(s_chunkSize, logger.FirstDataChunkIndex, header.InitCode, 0, outingInfo.CreationTime, new[]
				{
					new DataBlockPart(firstBlockType, 0, (uint)first.Length, 0, first),
					new DataBlockPart(DataBlockType.Channels, 0, (uint)second.Length, 0, second.Take(20).ToArray()),
				}));
				card.WriteChunk(new OutingDataChunk(s_chunkSize, logger.FirstDataChunkIndex + 1, header.InitCode, 1, outingInfo.CreationTime + 1, new[]
				{
					new DataBlockPart(DataBlockType.Channels, 0, (uint)second.Length, 20, second.Skip(20).ToArray()),
				}));
			}
		}

		/// <summary>
		/// A second of the channel "Speed" (id 1): two samples half a second apart, in the byte order of the stand-in's
		/// setups (big endian).
		/// </summary>
		private static byte[] ChannelBlock(long startTime, float first, float second)
		{
			var block = new MemoryStream();
			var writer = new ByteStreamWriter(block, false, true);
			writer.Write(1);
			writer.Write(startTime);
			writer.Write(5000000L);
			writer.Write(2u);
			writer.Write(first);
			writer.Write(second);
			return block.ToArray();
		}

		private static IDataSetStore CompilePCPrivateStore(string folder, out Guid setupId)
		{
			var channelDatabase = new ChannelDatabase();
			var diagnosticOptions = new DiagnosticOptions(Path.Combine(folder, "diagnostics.bin"));
			using (var cache = StandInMetadata.WithoutMonoWatcher(() => new MetadataCache(StandInMetadata.CacheFolder, false, channelDatabase,
				new DeviceNameCache(Path.Combine(folder, "names.bin")), diagnosticOptions, false)))
			{
				StandInMetadata.Install(cache, channelDatabase, diagnosticOptions);
			}

			using (SetupPackage setup = StandInMetadata.CreateSetup(Path.Combine(folder, "Setup" + MetadataPackage.FileExtensionWithPeriod), "Speed=1"))
			{
				Assert.Equal(1, StandInMetadata.Compile(setup).Channels["Speed"].Id);
				setupId = setup.Setup.UniqueIdentifier;
			}
			Assert.True(SendCache.TryRetrieve(setupId, out IDataSetStore store));
			using (store)
			{
				var pcPrivate = new MemoryStream();
				store.DataSets[DataSetStoreOperations.PCPrivateDataSetName].CopyTo(pcPrivate);
				pcPrivate.Position = 0;
				return DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivate);
			}
		}

		/// <summary>
		/// The settings the shell gives an offload, holding the setup's PC private data as the shell caches it.
		/// </summary>
		private sealed class OffloadSettings : IOffloadSettings
		{
			private readonly IDataSetStore m_pcPrivateStore;

			private readonly Guid m_setupId;

			public OffloadSettings(IDataSetStore pcPrivateStore)
			{
				m_pcPrivateStore = pcPrivateStore;
				m_setupId = new SetupInformationDataSet(pcPrivateStore).SetupIdentifier;
			}

			public IChannelDatabase ChannelDatabase => null;

			public bool IncludeDeletedOutings => false;

			public MetadataCache MetadataCache => null;

			public event EventHandler ShortOutingDurationChanged;

			public string GetDisplayName(string deviceName) => deviceName;

			public string GetOffloadFilePath(OutingInformation outingInfo, bool isScrutineering) => throw new NotSupportedException();

			public IDataSetStore GetPCPrivateStore(Guid setupIdentifier) => setupIdentifier == m_setupId ? m_pcPrivateStore : null;

			public void CachePCPrivateData(Guid setupId, Stream stream) => throw new NotSupportedException();

			public bool IsPCPrivateDataSetCached(Guid setupId) => setupId == m_setupId;

			public OutingInformation GenerateOutingInfo(IOuting outing, OutingRecordChunk outingRecordChunk, IDataSetStore pcPrivateStore, string deviceCategory, string metadataName)
			{
				return new OutingInformation { Id = outing.Id, Name = "Run", OutingNumber = outing.OutingNumber, OutingCreationTime = outing.StartTime };
			}

			public bool IsShortOuting(TimeSpan duration) => duration < TimeSpan.FromSeconds(1);
		}
	}
}
