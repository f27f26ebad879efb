using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DordaVio.Toolset.Actions;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Ethernet.Tests;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Libraries.View;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.Shell.Actions;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;
using Stubs.Device;
using Xunit;

namespace DordaVio.Toolset.Shell.Tests
{
    // The shell has an Assert class of its own.
    using Assert = Xunit.Assert;

    /// <summary>
    /// The actions page of the active device (the stand-in), through the view models the shell makes.
    /// </summary>
    public class ActionsTests
    {
        private static readonly IPAddress s_address = IPAddress.Parse("127.0.0.91");
        private const int s_timeoutSeconds = 40;

        [Fact]
        public void TheCloningActionCopiesTheDevicesSettingsIntoALibraryFileAndBack()
        {
            string dataSet = StandInMetadata.PersistedDataSet;
            string fileName = "Car settings";
            string userData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            using (DeviceStandIn.Start(s_address))
            using (var shell = new Shell(standInMetadata: true))
            using (new MetadataSpecificApp(IntPtr.Zero, shell.CommsManager, shell.DeviceNameCache))
            {
                // The user's library lies in the test's folder.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(shell.Folder, "User"));
                try
                {
                    var metadataCache = (MetadataCache)typeof(Shell).GetField("m_metadataCache", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(shell);
                    StandInMetadata.Install(metadataCache);
                    // The device holds its persisted settings, and runs a setup of the stand-in's metadata sent to it.
                    var stored = new StoreProtectedLearntDataSetMessage { DataSetName = dataSet };
                    stored.SetData(new byte[] { 1, 2, 3, 4 });
                    Exchange(stored);

                    using (var actions = new ActionsViewModel(shell.CommsManager, metadataCache))
                    {
                        shell.EthernetService.AddDevice(s_address);
                        Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle), s_timeoutSeconds));
                        using (SetupPackage setup = StandInMetadata.CreateSetup(Path.Combine(shell.Folder, "Setup" + MetadataPackage.FileExtensionWithPeriod)))
                        {
                            StandInMetadata.Compile(setup);
                            StandInMetadata.Send(shell.EthernetService.Devices.Single<EthernetDevice>(), setup, s_timeoutSeconds);
                        }
                        Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle && d.IsConnected && d.MetadataKey != null), s_timeoutSeconds));
                        shell.CommsManager.ActiveDevice = shell.EthernetService.Devices.Single<EthernetDevice>();
                        Assert.True(actions.HasActions);
                        var context = (InnerDeviceActionsContext)Field(actions, "m_innerContext");
                        // The viewer shows the action by its name and opens it.
                        ActionContext action = ((ActionsViewerViewModel)Field(context, "m_viewer")).SelectedAction;
                        Assert.IsAssignableFrom<CloningAction>(action.Action);
                        Assert.Equal("Cloning", action.Name);
                        var cloning = (CloningActionViewModel)action.View.DataContext;

                        // The user names the file once the settings are read.
                        Answer<LibraryExportWindow>(window =>
                        {
                            Assert.True(SpinWait.SpinUntil(() => cloning.IsCompleted, TimeSpan.FromSeconds(s_timeoutSeconds)));
                            window.FileName = fileName;
                        });
                        cloning.SaveSettingsCommand.Execute(null);

                        Assert.Equal(CloningState.Succeeded, cloning.State);
                        string file = Path.Combine(ImportExportWindowBase.LibraryRootDirectory.UserLibrary.Path, fileName + LibraryFile.FileExtensionWithPeriod);
                        Assert.True(LibraryFile.TryReadCategory(file, out Guid category));
                        Assert.Equal(CloningAction.LibraryCategory, category);

                        Exchange(new DeleteProtectedLearntDataSetMessage { DataSetName = dataSet });
                        // The user picks the file by the name the list shows.
                        Answer<LibraryImportWindow>(window =>
                        {
                            ListBox files = ((Panel)window.Content).Children.OfType<ListBox>().Single();
                            files.SelectedItem = files.ItemsSource.Cast<object>().Single(item => fileName.Equals(item.GetType().GetProperty(files.DisplayMemberPath).GetValue(item)));
                        });
                        cloning.LoadSettingsCommand.Execute(null);

                        Assert.Equal(CloningState.Succeeded, cloning.State);
                        Assert.Equal(new byte[] { 1, 2, 3, 4 }, ((RetrievedDataSetMessage)Exchange(new RetrieveProtectedLearntDataSetMessage { DataSetName = dataSet })).GetData());
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", userData);
                }
            }
        }

        [Fact]
        public void ASaveWhoseReadFailsBeforeTheFileIsNamedWritesNoDeviceDataIntoIt()
        {
            using (DeviceStandIn.Start(s_address))
            using (var shell = new Shell(standInMetadata: true))
            using (new DataTests.UserStore(shell.Folder))
            using (new MetadataSpecificApp(IntPtr.Zero, shell.CommsManager, shell.DeviceNameCache))
            {
                shell.EthernetService.AddDevice(s_address);
                Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle && d.IsConnected), s_timeoutSeconds));
                // The device holds none of its persisted settings, so the read fails.
                using (var cloning = new CloningActionViewModel(CloningAction.Create(shell.EthernetService.Devices.Single<EthernetDevice>())))
                {
                    Answer<LibraryExportWindow>(window =>
                    {
                        Assert.True(SpinWait.SpinUntil(() => cloning.IsCompleted, TimeSpan.FromSeconds(s_timeoutSeconds)));
                        window.FileName = "Failed";
                    });
                    cloning.SaveSettingsCommand.Execute(null);

                    Assert.Equal(CloningState.Failed, cloning.State);
                    string file = Path.Combine(ImportExportWindowBase.LibraryRootDirectory.UserLibrary.Path, "Failed" + LibraryFile.FileExtensionWithPeriod);
                    using (BinaryReader reader = LibraryFile.OpenReader(File.OpenRead(file), out Guid category))
                        Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
                }
            }
        }

        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Answers the next dialog of a type with OK, once filled in (the dialog runs the dispatcher while it is open).
        /// </summary>
        private static void Answer<T>(Action<T> fillIn) where T : Window
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                T window = Application.Current.Windows.OfType<T>().Single();
                fillIn(window);
                window.DialogResult = true;
            }));
        }

        /// <summary>
        /// Sends a data set message to the stand-in and returns its answer.
        /// </summary>
        private static DataSetResponseMessage Exchange(DataSetMessage message)
        {
            return Shell.RunOffThread(() => StandInMetadata.Exchange(s_address, message), s_timeoutSeconds);
        }
    }
}
