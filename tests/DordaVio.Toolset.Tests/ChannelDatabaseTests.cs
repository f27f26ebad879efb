using System.IO;
using System.Linq;
using DordaVio.Toolset.PropertyDatabases;
using Xunit;

namespace DordaVio.Toolset.Tests
{
    public class ChannelDatabaseTests
    {
        private static readonly ChannelIdentifier s_engineSpeed = new ChannelIdentifier("Engine Speed", Quantity.AngularVelocity);
        private static readonly ChannelIdentifier s_oilTemperature = new ChannelIdentifier("Oil Temperature", Quantity.Temperature);
        private static readonly ChannelIdentifier s_gear = new ChannelIdentifier("Gear", "gear");

        [Fact]
        public void ChannelsAreLookedUpByNameThroughANameFilter()
        {
            using (var database = new ChannelDatabase())
            {
                database.EnsureContains(s_engineSpeed);
                database.EnsureContains(s_oilTemperature);
                database.EnsureContains(s_gear);

                var filter = new NameFilter { Filter = "temp oil" };

                Assert.Equal(new[] { s_oilTemperature }, database.Keys.Where(id => filter.IsMatch(id.Name)).ToArray());

                filter.Filter = string.Empty;
                Assert.Equal(3, database.Keys.Count(id => filter.IsMatch(id.Name)));
            }
        }

        [Fact]
        public void ADatabaseKeptInAFileLoadsItsChannelsAgain()
        {
            using (var folder = new TempFolder())
            {
                string path = folder.Combine("Channels" + ChannelDatabase.DefaultFileExtensionWithDot);
                using (var database = new ChannelDatabase(path))
                {
                    database.EnsureContains(s_gear);
                    database.MarkAsHidden(s_engineSpeed);
                }

                using (var database = new ChannelDatabase(path))
                {
                    Assert.Equal(2, database.Keys.Count);
                    Assert.True(database.IsHidden(s_engineSpeed));
                    Assert.Equal(new[] { s_gear }, database.GetFilteredIdentifiers(false, false).ToArray());
                }
            }
        }

        [Fact]
        public void AChannelRetainedByAQueryRemovalHandlerStays()
        {
            using (var database = new ChannelDatabase())
            {
                database.EnsureContains(s_gear);
                database.QueryRemoval += (sender, args) => args.RetainChannel();

                database.TryRemove(s_gear, out bool wasRemoved);

                Assert.False(wasRemoved);
                Assert.Contains(s_gear, database.Keys);
            }
        }
    }
}
