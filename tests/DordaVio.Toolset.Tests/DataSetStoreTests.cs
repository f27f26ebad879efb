using System;
using System.IO;
using System.Linq;
using System.Text;
using DordaVio.Toolset.DataSets;
using Xunit;

namespace DordaVio.Toolset.Tests
{
    public class DataSetStoreTests
    {
        private static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        private static string ReadText(Stream stream)
        {
            stream.Position = 0;
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void DataSetsSavedFromAStoreAreReadBackByNameFromAReadOnlyStoreThatRefusesChanges()
        {
            using (var folder = new TempFolder())
            {
                using (IDataSetStore store = new MemoryBackedDataSetStore())
                {
                    store.DataSets.Add(DataSetStoreOperations.SetupDataSetName, Text("setup"));
                    store.DataSets.Add(DataSetStoreOperations.CapabilitiesDataSetName, Text("capabilities"));
                    store.DataSets.Add(DataSetStoreOperations.SetupNameDataSetName, Text("Car 1"));
                    SendCache.SaveDataSetStoreToDirectory(store, folder.Path);
                }

                using (IDataSetStore readOnly = DataSetStoreOperations.GetDataSetStoreFromDirectory(folder.Path))
                {
                    Assert.True(readOnly.IsReadOnly);
                    Assert.Equal(3, readOnly.DataSets.Count);
                    Assert.Equal("setup", ReadText(readOnly.DataSets[DataSetStoreOperations.SetupDataSetName]));
                    Assert.Equal("capabilities", ReadText(readOnly.DataSets[DataSetStoreOperations.CapabilitiesDataSetName]));
                    Assert.Equal("Car 1", ReadText(readOnly.DataSets[DataSetStoreOperations.SetupNameDataSetName]));

                    Assert.Throws<InvalidOperationException>(() => readOnly.DataSets.Add("Other", Text("x")));
                    Assert.False(readOnly.DataSets.Contains("Other"));
                }
            }
        }

        [Fact]
        public void ThePCPrivateStoreIsPackedIntoOneDataSetThatOpensAsAStore()
        {
            using (var folder = new TempFolder())
            {
                using (IDataSetStore store = new MemoryBackedDataSetStore())
                {
                    store.Stores[DataSetStoreOperations.PCPrivateStoreName].DataSets.Add(DataSetStoreOperations.MetadataVersionDataSetName, Text("3"));
                    SendCache.SaveDataSetStoreToDirectory(store, folder.Path);
                }

                using (IDataSetStore root = DataSetStoreOperations.GetDataSetStoreFromDirectory(folder.Path))
                using (IDataSetStore pcPrivate = DataSetStoreOperations.GetPCPrivateDataSetStore(root.DataSets[DataSetStoreOperations.PCPrivateDataSetName]))
                {
                    Assert.Empty(root.Stores);
                    Assert.Equal(new[] { DataSetStoreOperations.MetadataVersionDataSetName }, pcPrivate.DataSets.ToArray());
                    Assert.Equal("3", ReadText(pcPrivate.DataSets[DataSetStoreOperations.MetadataVersionDataSetName]));
                }
            }
        }

        [Fact]
        public void ChannelsReadFromAStoreAreWrittenAgainWithTheirGroups()
        {
            using (IDataSetStore first = new MemoryBackedDataSetStore())
            using (IDataSetStore second = new MemoryBackedDataSetStore())
            {
                var channels = new ChannelInformationDataSet(Guid.NewGuid(), new MemoryStream());
                channels.AddChannel(new ChannelInformation("Gear", 1, DataType.U8, Quantity.None, "gear", false, false, "Gear", new[] { "Team" }));
                channels.CreateDataSet(first);

                new ChannelInformationDataSet(first).CreateDataSet(second);

                Assert.Equal(new[] { "Team" }, new ChannelInformationDataSet(second).Channels["Gear"].Groups.ToArray());
            }
        }

        [Fact]
        public void AMemoryStoreRefusesASecondDataSetOfTheSameName()
        {
            using (IDataSetStore store = new MemoryBackedDataSetStore())
            {
                store.DataSets.Add("A", Text("1"));
                Assert.Throws<ArgumentException>(() => store.DataSets.Add("A", Text("2")));
                Assert.Equal("1", ReadText(store.DataSets["A"]));
            }
        }
    }
}
