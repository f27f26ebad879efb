using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Shell.Watch;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;
using Stubs.Device;
using Xunit;

namespace DordaVio.Toolset.Shell.Tests
{
    // The shell has an Assert class of its own.
    using Assert = Xunit.Assert;

    /// <summary>
    /// The Data, Live Data, Actions and Channels tabs through their view models, against the device stand-in.
    /// </summary>
    public class DataTests
    {
        private static readonly IPAddress s_address = IPAddress.Parse("127.0.0.81");
        private static readonly Guid s_setupIdentifier = new Guid("6B1E0D3A-52C4-4F0E-9C7B-2E8A41D5F381");
        private const int s_timeoutSeconds = 40;

        [Fact]
        public void TheLiveDataPageReceivesChangingValuesOfTwoChannels()
        {
            using (DeviceStandIn.Start(s_address, new DeviceSettings { SetupIdentifier = s_setupIdentifier }, null))
            using (var shell = new Shell())
            using (new UserStore(shell.Folder))
            {
                UseShellResources();
                StorePCPrivate("Engine speed", "Oil pressure");
                shell.CommsManager.ActiveDevice = AddAndWait(shell, d => d.WatchService != null);
                // The live data page, as the shell makes it (its view models are the shell's own, not public).
                using (var watch = (IDisposable)New("Watch.ViewModel.WatchSectionViewModel", shell.CommsManager, Field(shell, "m_channelDatabase"),
                    Field(shell, "m_telemetryService"), shell.EthernetService, new DiagnosticOptions(Path.Combine(shell.Folder, "Watch.bin"))))
                {
                    Call(watch, "Initialize");
                    var list = (IList<WatchChannel>)Get(((IEnumerable<object>)Get(Get(watch, "SelectedPage"), "WatchControls")).Single(), "WatchChannels");
                    var values = new Dictionary<string, HashSet<double>>();
                    foreach (string name in new[] { "Engine speed", "Oil pressure" })
                    {
                        var channel = new WatchChannel { ChannelName = name };
                        values[name] = new HashSet<double>();
                        channel.ChannelValueChanged += (sender, e) => values[name].Add(channel.ChannelValue);
                        list.Add(channel);
                    }

                    Assert.True(Shell.PumpUntil(() => values.Values.All(v => v.Count > 1), s_timeoutSeconds));
                }
            }
        }

        private static EthernetDevice AddAndWait(Shell shell, Func<EthernetDevice, bool> ready)
        {
            shell.EthernetService.AddDevice(s_address);
            Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle && ready(d)), s_timeoutSeconds));
            return shell.EthernetService.Devices.Single<EthernetDevice>();
        }

        /// <summary>
        /// The application's resources (App.xaml) that the view models read.
        /// </summary>
        private static void UseShellResources()
        {
            ResourceDictionary resources = (Application.Current ?? new Application()).Resources;
            resources["DefaultFontFamily"] = new FontFamily("Segoe UI");
            resources["DefaultFontSize"] = 12.0;
            resources["ForegroundBrush"] = new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// A service the shell fixture keeps to itself.
        /// </summary>
        private static object Field(Shell shell, string name)
        {
            return typeof(Shell).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(shell);
        }

        private const BindingFlags s_members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Makes one of the shell's internal view models (type named under DordaVio.Toolset.Shell).
        /// </summary>
        private static object New(string typeName, params object[] arguments)
        {
            Type type = typeof(WatchChannel).Assembly.GetType("DordaVio.Toolset.Shell." + typeName, true);
            return Activator.CreateInstance(type, s_members, null, arguments, null);
        }

        private static object Get(object target, string property)
        {
            return target.GetType().GetProperty(property, s_members).GetValue(target);
        }

        private static object Call(object target, string method, params object[] arguments)
        {
            return target.GetType().GetMethod(method, s_members).Invoke(target, arguments);
        }

        /// <summary>
        /// Stores on the device the PC private data set of a setup that logs the two channels given, packed as the
        /// Toolset packs a store.
        /// </summary>
        private static void StorePCPrivate(string firstChannel, string secondChannel)
        {
            var store = new MemoryBackedDataSetStore();
            var channels = new ChannelInformationDataSet(s_setupIdentifier, null);
            channels.AddChannel(new ChannelInformation(firstChannel, 1, DataType.U16, Quantity.None, string.Empty, false, false, string.Empty, Enumerable.Empty<string>()) { IsAvailableForWatch = true });
            channels.AddChannel(new ChannelInformation(secondChannel, 2, DataType.U16, Quantity.None, string.Empty, false, false, string.Empty, Enumerable.Empty<string>()) { IsAvailableForWatch = true });
            channels.CreateDataSet(store);

            var packed = new MemoryStream();
            using (Package package = Package.Open(packed, FileMode.Create, FileAccess.ReadWrite))
            {
                foreach (string name in store.DataSets)
                {
                    PackagePart part = package.CreatePart(PackUriHelper.CreatePartUri(new Uri(Uri.EscapeDataString(name), UriKind.Relative)), DataSetStore.PackedDataSetContentType);
                    using (Stream partStream = part.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        store.DataSets[name].Position = 0;
                        store.DataSets[name].CopyTo(partStream);
                    }
                }
            }

            var message = new StoreDataSetMessage { DataSetName = DataSetStoreOperations.PCPrivateDataSetName };
            message.SetData(packed.ToArray());
            using (var handler = new AsyncDataSetSocketHandler(new IPEndPoint(s_address, new DeviceSettings().OSPort), TimeSpan.FromSeconds(10), false))
            {
                Assert.Equal(SocketHandlerResult.Succeeded, handler.Connect(CancellationToken.None, new ManualResetEvent(false), () => { }).Result);
                Assert.Equal(SocketHandlerResult.Succeeded, handler.SendMessage(message, null, CancellationToken.None, new ManualResetEvent(false), () => { }).Result);
            }
        }

        /// <summary>
        /// Points the user's application data (where the shell keeps its settings store, e.g. Watch.xml) at the
        /// test's folder while it lasts.
        /// </summary>
        private sealed class UserStore : IDisposable
        {
            private const string s_variable = "XDG_DATA_HOME";
            private readonly string m_previous = Environment.GetEnvironmentVariable(s_variable);

            public UserStore(string folder)
            {
                Environment.SetEnvironmentVariable(s_variable, Path.Combine(folder, "User"));
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable(s_variable, m_previous);
            }
        }
    }
}
