using System;
using System.IO;
using System.Linq;
using System.Threading;
using DordaVio.Toolset;
using Xunit;

namespace DordaVio.DataAccess.Tests
{
	public sealed class DataFileTests : IDisposable
	{
		private readonly string m_path = Path.Combine(Path.GetTempPath(), "DataFileTests-" + Guid.NewGuid().ToString("N") + ".pds");

		public void Dispose()
		{
			File.Delete(m_path);
		}

		[Fact]
		public void FileWrittenThroughCreatorReadsBackThroughReader()
		{
			Sta.Run(() =>
			{
				PdsOutingInformation outing = new PdsOutingInformation { Name = "Run 1", Location = "Snetterton", SessionNumber = 3, OutingNumber = 7 };
				outing.SetCreationTime(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), true);
				using (PdsFileCreator creator = new PdsFileCreator())
				{
					creator.AddBasicChannel("Battery", DataType.F32, "V", new ChannelDisplayProperties());
					creator.AddBasicChannel("Gear", DataType.U8, Quantity.None, new ChannelDisplayProperties());
					using (PdsFileWriter writer = creator.CreatePdsFile(m_path, true))
					{
						writer.SetOutingInformation(outing);
						writer.AddChannelData("Battery", 1000, 10, true, new float[] { 12.5f, 12.25f, 12f });
						writer.AddChannelData("Gear", 1000, 20, true, new byte[] { 1, 2 });
						writer.AddEvent("Pit In", 1015, "Driver in", "Logger", 2, new byte[] { 9 }, null);
					}
				}

				using (PdsFileReader file = new PdsFileReader())
				{
					file.Open(m_path);
					IPdsReader reader = file.Reader;
					Assert.Equal(new[] { "Battery", "Gear" }, reader.GetAllChannelNames().OrderBy(n => n));
					// The quantity comes from the unit text.
					Assert.Equal(Quantity.Voltage, reader.GetAllChannelDescriptions().Single(c => c.Name == "Battery").Quantity);

					long[] times;
					Assert.Equal(new double[] { 12.5, 12.25, 12 }, reader.GetChannelData("Battery", out times));
					Assert.Equal(new long[] { 1000, 1010, 1020 }, times);
					Assert.Equal(new double[] { 1, 2 }, reader.GetChannelData("Gear", out times));
					Assert.Equal(new long[] { 1000, 1020 }, times);

					PdsEvent pitIn = Assert.Single(reader.GetEvents("Pit In"));
					Assert.Equal(1015, pitIn.Time);
					Assert.Equal("Driver in", pitIn.Message);
					Assert.Equal(new byte[] { 9 }, pitIn.Information);

					PdsOutingInformation read = reader.GetOutingInformation();
					Assert.Equal("Run 1", read.Name);
					Assert.Equal("Snetterton", read.Location);
					Assert.Equal(3, read.SessionNumber);
					Assert.Equal(7, read.OutingNumber);
					Assert.Equal(outing.OutingCreationTimeUtc, read.OutingCreationTimeUtc);
				}
			});
		}

		[Fact]
		public void OpeningAFileThatIsNotADataFileThrows()
		{
			File.WriteAllText(m_path, "This is not a data file.");
			Sta.Run(() =>
			{
				using (PdsFileReader file = new PdsFileReader())
				{
					DataAccessException e = Assert.Throws<DataAccessException>(() => file.Open(m_path));
					Assert.Equal("The file is invalid.", e.Message);
					Assert.Throws<DataAccessException>(() => file.Reader);
				}
			});
		}

		[Fact]
		public void ConstantChangedThroughModifyIsSeenByTheReaderAndSaved()
		{
			Sta.Run(() =>
			{
				CreateFile();
				using (PdsFileReader file = new PdsFileReader())
				{
					file.Open(m_path);
					file.Modify.SetConstant("Tyre pressure", 1.9, "bar");
					Assert.Equal(1.9, file.Reader.GetConstant("Tyre pressure").Value);

					int changes = 0;
					file.Modify.ConstantsChanged += (sender, e) => changes++;
					file.Modify.SetConstant("Tyre pressure", 2.1, "bar");

					Assert.Equal(1, changes);
					Assert.Equal(2.1, file.Reader.GetConstant("Tyre pressure").Value);
				}
				using (PdsFileReader file = new PdsFileReader())
				{
					file.Open(m_path);
					Assert.Equal(2.1, file.Reader.GetConstant("Tyre pressure").Value);
				}
			});
		}

		[Fact]
		public void ReopenedFileKeepsItsDataAndTakesMore()
		{
			Sta.Run(() =>
			{
				using (PdsFileCreator creator = new PdsFileCreator())
				{
					creator.AddBasicChannel("Gear", DataType.U8, Quantity.None, new ChannelDisplayProperties());
					using (PdsFileWriter writer = creator.CreatePdsFile(m_path, true))
					{
						writer.AddChannelData("Gear", 0, 10, true, new byte[] { 1, 2 });
					}
					using (PdsFileWriter writer = creator.OpenExistingPdsFile(m_path, true))
					{
						writer.AddChannelData("Gear", 20, 10, true, new byte[] { 3 });
						// The array type must be the channel's type.
						Assert.Throws<DataAccessException>(() => writer.AddChannelData("Gear", 30, 10, true, new double[] { 4 }));
					}
				}
				using (PdsFileReader file = new PdsFileReader())
				{
					file.Open(m_path);
					long[] times;
					Assert.Equal(new double[] { 1, 2, 3 }, file.Reader.GetChannelData("Gear", out times));
				}
			});
		}

		[Fact]
		public void FileOfAnotherFormatVersionThrowsFileVersionException()
		{
			Sta.Run(() =>
			{
				CreateFile();
				byte[] bytes = File.ReadAllBytes(m_path);
				// The format version follows the 8 byte signature.
				bytes[8] = 99;
				File.WriteAllBytes(m_path, bytes);
				using (PdsFileReader file = new PdsFileReader())
				{
					Assert.Throws<FileVersionDataAccessException>(() => file.Open(m_path));
				}
			});
		}

		private void CreateFile()
		{
			using (PdsFileCreator creator = new PdsFileCreator())
			using (creator.CreatePdsFile(m_path, true))
			{
			}
		}
	}
}
