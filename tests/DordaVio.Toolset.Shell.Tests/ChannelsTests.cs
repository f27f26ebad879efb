using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Shell.Channels;
using Xunit;

namespace DordaVio.Toolset.Shell.Tests
{
    // The shell has an Assert class of its own.
    using Assert = Xunit.Assert;

    /// <summary>
    /// The Channels tab as the shell makes it: the page over the user's channel database file and the diagnostic
    /// options (as App opens them), given the selection of the section's list.
    /// </summary>
    public sealed class ChannelsTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "ShellTests" + Guid.NewGuid().ToString("N"));
        private readonly ChannelDatabase m_channelDatabase;
        private readonly DiagnosticOptions m_diagnosticOptions;

        public ChannelsTests()
        {
            Directory.CreateDirectory(m_folder);
            m_channelDatabase = new ChannelDatabase(Path.Combine(m_folder, "ChannelDatabase" + ChannelDatabase.DefaultFileExtensionWithDot));
            m_diagnosticOptions = new DiagnosticOptions(Path.Combine(m_folder, "Diagnostics.bin"));
        }

        [Fact]
        public void ThePageListsTheRecordedChannelsAndShowsAndSavesTheDetailsOfTheSelectedOne()
        {
            var oilTemperature = new ChannelIdentifier("Oil temp", Quantity.Temperature);
            m_channelDatabase.EnsureContains(oilTemperature);
            m_channelDatabase.Edit(oilTemperature, ChannelDisplayProperty.DecimalPlaces, 1);

            using (var page = new ChannelsViewModel(m_channelDatabase, m_diagnosticOptions))
            {
                // As the section does once it is loaded.
                page.FilterCollection();
                // The telemetry records the channels it receives on a thread of its own; the list the view binds
                // changes on the page's thread only.
                int changedOnThread = 0;
                page.Channels.CollectionChanged += (s, e) => changedOnThread = Environment.CurrentManagedThreadId;
                var telemetry = new Thread(() => m_channelDatabase.EnsureContains(new ChannelIdentifier("Engine speed", "rpm")));
                telemetry.Start();
                telemetry.Join();
                Assert.True(Shell.PumpUntil(() => page.Channels.Count == 2, 10));
                Assert.Equal(Environment.CurrentManagedThreadId, changedOnThread);
                Assert.Equal(new[] { "Engine speed", "Oil temp" }, page.Channels.Select(c => c.Label));

                var selection = new ObservableCollection<object>();
                page.SubscribeToSelectedItems(selection);
                Assert.Null(page.Details);
                selection.Add(page.Channels.Last());
                Assert.Equal("Oil temp", page.Details.Name);
                Assert.Equal("Temperature", page.Details.Quantity);
                Assert.Equal("Degree Celsius", page.Details.Unit);
                Assert.Equal("1", page.Details.DecimalPlaces);

                // What the page's Save command does with the user's edit.
                page.Details.DisplayMaximum = "150";
                page.Details.CommitChangesWherePossible();
                Assert.Equal(150.0, m_channelDatabase.GetInformation(oilTemperature).DisplayMaximum);
                Assert.Equal("150", page.Details.DisplayMaximum);
            }
        }

        [Fact]
        public void DiagnosticChannelsAreListedOnlyWhileTheDiagnosticOptionsShowThem()
        {
            using (var page = new ChannelsViewModel(m_channelDatabase, m_diagnosticOptions))
            {
                page.FilterCollection();
                // A setup records its diagnostic channels as such.
                m_channelDatabase.MarkAsDiagnostic(new ChannelIdentifier("Lambda trim", Quantity.Percentage));
                m_channelDatabase.EnsureContains(new ChannelIdentifier("Throttle", Quantity.Percentage));
                Assert.Equal(new[] { "Throttle" }, page.Channels.Select(c => c.Label));

                m_diagnosticOptions.ShowDiagnosticResources = true;

                Assert.Equal(new[] { "Lambda trim", "Throttle" }, page.Channels.Select(c => c.Label));
            }
        }

        [Fact]
        public void ChannelsSharingANameAreLabelledWithTheirQuantityOrUnit()
        {
            var rpm = new ChannelIdentifier("Speed", Quantity.AngularVelocity);
            m_channelDatabase.EnsureContains(rpm);
            m_channelDatabase.EnsureContains(new ChannelIdentifier("Speed", "km/h"));

            using (var page = new ChannelsViewModel(m_channelDatabase, m_diagnosticOptions))
            {
                page.FilterCollection();
                Assert.Equal(new[] { "Speed (Angular Velocity)", "Speed [km/h]" }, page.Channels.Select(c => c.Label));

                m_channelDatabase.TryRemove(rpm, out bool removed);

                Assert.True(removed);
                Assert.Equal(new[] { "Speed" }, page.Channels.Select(c => c.Label));
            }
        }

        public void Dispose()
        {
            m_channelDatabase.Dispose();
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void SavingChannelsOfDifferentQuantitiesKeepsTheUnitOfEach()
        {
            var oilTemperature = new ChannelIdentifier("Oil temp", Quantity.Temperature);
            m_channelDatabase.EnsureContains(oilTemperature);
            m_channelDatabase.Edit(oilTemperature, ChannelDisplayProperty.Unit, Unit.DegreeFahrenheit);
            m_channelDatabase.EnsureContains(new ChannelIdentifier("Throttle", Quantity.Percentage));

            using (var page = new ChannelsViewModel(m_channelDatabase, m_diagnosticOptions))
            {
                page.FilterCollection();
                var selection = new ObservableCollection<object>(page.Channels);
                page.SubscribeToSelectedItems(selection);
                // The view clears the unit's placeholder; the user edits the decimal places and saves.
                page.Details.Unit = null;
                page.Details.DecimalPlaces = "2";
                page.Details.CommitChangesWherePossible();

                Assert.Equal(2, m_channelDatabase.GetInformation(oilTemperature).DecimalPlaces);
                Assert.Equal(Unit.DegreeFahrenheit, m_channelDatabase.GetInformation(oilTemperature).Unit);
            }
        }
    }
}
