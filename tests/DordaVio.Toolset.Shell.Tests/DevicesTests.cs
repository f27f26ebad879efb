using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Threading;
using DordaVio.CalTool.EthernetCodeLoader.Tests;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Ethernet.CodeLoading;
using DordaVio.Toolset.Ethernet.Tests;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.MetadataInstaller.Tests;
using DordaVio.Toolset.Shell.Devices;
using DordaVio.Toolset.ViewModels;
using Qualefen.Chp.CodePackage;
using Stubs.Device;
using Xunit;

namespace DordaVio.Toolset.Shell.Tests
{
    // The shell has an Assert class of its own.
    using Assert = Xunit.Assert;

    /// <summary>
    /// The devices section against the device stand-in, on an address no other test project uses.
    /// </summary>
    public class DevicesTests
    {
        private static readonly IPAddress s_address = IPAddress.Parse("127.0.0.51");

        // The discovery handlers send every 5 s, so a device added by address is found within about 15 s.
        private const int s_timeoutSeconds = 40;

        private static readonly string s_codePackageStore = Path.Combine(Shell.ApplicationData, CodePackageCache.StoreName);

        [Fact]
        public void TheSectionListsTheDeviceAddedByAddressAndRenamesIt()
        {
            using (DeviceStandIn.Start(s_address, new DeviceSettings { Name = "Car 2", SerialNumber = 42 }, null))
            using (var shell = new Shell())
            using (var section = shell.CreateDevicesSection())
            {
                // Without subnet discovery the section adds devices by address; its add panel shows while the list is empty.
                var addByAddress = Assert.IsType<AddDeviceByIpAddressViewModel>(section.AddDeviceViewModel);
                Assert.True(addByAddress.IsVisible);
                addByAddress.AddressToAdd = s_address;
                addByAddress.AddCommand.Execute(null);

                Assert.True(Shell.PumpUntil(() => section.Devices.OfType<DeviceViewModel>().Any(d => d.Device.State == DeviceStateType.Idle), s_timeoutSeconds));
                var device = section.Devices.OfType<DeviceViewModel>().Single();
                Assert.Equal(42, device.SerialNumber);
                Assert.False(addByAddress.IsVisible);
                Assert.Contains(shell.CommsManager.ConnectedDevices, d => d.SerialNumber == 42);

                device.Id = "Pit car";

                Assert.Equal("Pit car", shell.EthernetService.Devices.Single<EthernetDevice>().Id);
            }
        }

        [Fact]
        public void TheEditPropertiesViewModelMovesTheDeviceToANewAddress()
        {
            var address = IPAddress.Parse("127.0.0.53");
            using (DeviceStandIn.Start(address, new DeviceSettings { SerialNumber = 53 }, null))
            using (var shell = new Shell())
            using (var section = shell.CreateDevicesSection())
            {
                shell.EthernetService.AddDevice(address);
                Assert.True(Shell.PumpUntil(() => section.Devices.OfType<DeviceViewModel>().Any(d => d.Device.State == DeviceStateType.Idle), s_timeoutSeconds));
                var device = (EthernetDevice)section.Devices.OfType<DeviceViewModel>().Single().Device;

                // As the section opens the dialog for the device; the user confirms that the address is off the LAN.
                var user = new MessageBoxAnswers(System.Windows.MessageBoxResult.Yes);
                using (var edit = new EditPropertiesOnDeviceViewModel(device, shell.EthernetService, shell.DeviceNameCache, section.Devices.OfType<DeviceViewModel>(),
                    section.GroupBy, section.SortBy, section.SortDirection, user))
                {
                    edit.FourthIPAddressOctet = 54;
                    Assert.False(edit.UpdateDevicePropertiesCommand.IsExecuteDisabled);
                    edit.UpdateDevicePropertiesCommand.Execute(null);

                    // The dialog may close once the device has been reset; it is back on its new address.
                    Assert.True(Shell.PumpUntil(() => edit.AllowClose, s_timeoutSeconds));
                    Assert.Equal(ResetDeviceStep.Completed, edit.ProgressViewModel.ResetDeviceOperation.Step);
                }
                Assert.Equal(IPAddress.Parse("127.0.0.54"), device.NetworkAddress);
                Assert.Single(user.Questions);
            }
        }

        [Fact]
        public void TheActiveDeviceIsActiveAgainAtTheNextStartOnceItIsFound()
        {
            string folder;
            using (DeviceStandIn.Start(s_address, new DeviceSettings { SerialNumber = 7 }, null))
            {
                using (var shell = new Shell(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ShellTests" + System.Guid.NewGuid().ToString("N"))))
                {
                    folder = shell.Folder;
                    shell.EthernetService.AddDevice(s_address);
                    Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle), s_timeoutSeconds));
                    shell.CommsManager.ActiveDevice = shell.EthernetService.Devices.Single<EthernetDevice>();
                }

                using (var shell = new Shell(folder))
                {
                    Assert.True(Shell.PumpUntil(() => shell.CommsManager.ActiveDevice != null, s_timeoutSeconds));
                    Assert.Equal(7, shell.CommsManager.ActiveDevice.SerialNumber);
                }
            }

            System.IO.Directory.Delete(folder, true);
        }

        [Fact]
        public void TheFirmwareUpdateViewModelUpgradesTheDeviceFromAnImportedCodePackage()
        {
            var address = IPAddress.Parse("127.0.0.52");
            // A device that has variants takes firmware. It reports product 7 (Main, as its metadata names it) at 1.2.0, and
            // then the version of the code it is loaded with: the package's Main 1.3.0.
            var code = FirmwarePackage.Code(new System.Version(1, 3, 0));
            using (var standIn = DeviceStandIn.Start(address, new DeviceSettings { Sections = "CODE", ProductVersions = "7:0x10010200", Variant = "Standard" }, null))
            using (var shell = new Shell(standInMetadata: true))
            {
                shell.EthernetService.AddDevice(address);
                Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle && d.Components.Any()), s_timeoutSeconds));
                var device = shell.EthernetService.Devices.Single<EthernetDevice>();
                // What the import dialog does with the file picked.
                var package = FirmwarePackage.Save(shell.Folder, code, "1.3.0.0");
                Assert.True(shell.CodePackageCache.TryAdd(package, out var imported, out var error), error);
                imported.Dispose();
                var fileName = StoredFileName(package);
                Assert.True(Shell.PumpUntil(() => shell.CodePackageCache.ContainsFile(fileName), s_timeoutSeconds));

                // As the section opens the dialog for the device.
                using (var update = new UpdateDeviceFirmwareViewModel(device, device.Key.ToString(), shell.CodePackageCache, shell.DeviceNameCache))
                {
                    // The program's application lists the dialog; the dialog's name comes from its XAML, not loaded here.
                    if (System.Windows.Application.Current == null)
                    {
                        new System.Windows.Application();
                    }
                    var dialog = new UpdateDeviceFirmwareDialog { Name = "UpdateFirmware", DataContext = update };
                    update.SelectedCompatibleCodePackage = update.CompatibleCodePackages.Single(p => p.FileName == fileName);
                    Assert.True(Shell.PumpUntil(() => !update.IsLoadingCodePackage, s_timeoutSeconds));
                    Assert.False(update.UpdateCommand.IsExecuteDisabled);
                    var status = ExecuteAndCloseTheStatusWindowWhenDone(update.UpdateCommand);

                    Assert.Equal(Properties.Resources.UpdateFirmwareStep_Completed, status);
                    Assert.Equal(code, standIn.ReceivedCodeFiles["Main.bin"]);
                    // The update dialog closes itself.
                    Assert.DoesNotContain(System.Windows.Application.Current.Windows.Cast<System.Windows.Window>(), w => ReferenceEquals(w, dialog));
                }
                Assert.Equal(new System.Version(1, 3, 0, 0), device.Components.Single(c => c.Name == "Main").Version);
            }
        }

        [Fact]
        public void ACodePackageInstalledBy014IsOfferedAsAnUpdateForTheDeviceItFitsAlone()
        {
            var address = IPAddress.Parse("127.0.0.55");
            var root = Path.Combine(Path.GetTempPath(), "ShellTests014" + Guid.NewGuid().ToString("N"));
            var code = FirmwarePackage.Code(new System.Version(1, 3, 0));
            // Each with its device's metadata: the stand-in's, and that of another device.
            var standInPackage = FirmwarePackage.Save(Directory.CreateDirectory(Path.Combine(root, "StandIn")).FullName, code, "1.3.0.0", StandInMetadata.PackageFile);
            var otherFolder = Directory.CreateDirectory(Path.Combine(root, "Other")).FullName;
            File.WriteAllText(Path.Combine(otherFolder, "Device.xml"), "<Device />");
            MetadataPackage.Create(Path.Combine(root, "Other" + MetadataPackage.FileExtensionWithPeriod), otherFolder, new MetadataKey("Other", new System.Version(1, 0, 0, 0)), "Other", false, null);
            var otherPackage = FirmwarePackage.Save(otherFolder, code, "1.3.0.0", Path.Combine(root, "Other" + MetadataPackage.FileExtensionWithPeriod));

            // The store starts empty, and the installer installs one package a run.
            Array.ForEach(Directory.GetFiles(Directory.CreateDirectory(s_codePackageStore).FullName), File.Delete);
            foreach (var package in new[] { standInPackage, otherPackage })
            {
                // The installer keeps CodePackages.bin in its hidden store (under the local application data given it) and
                // the packages in the store of the tests' application data.
                Installer.Run(package, root, Path.Combine(root, "data"), Shell.ApplicationData);
            }
            var standInFileName = StoredFileName(standInPackage);
            var otherFileName = StoredFileName(otherPackage);

            using (DeviceStandIn.Start(address, new DeviceSettings { ProductVersions = "7:0x10010200", Variant = "Standard" }, null))
            using (var shell = new Shell(Path.Combine(root, "data", ApplicationDetails.RootStoreName, ".Toolset", ApplicationDetails.ShortVersion), standInMetadata: true))
            using (var section = shell.CreateDevicesSection())
            {
                // The code package cache, opened at the start over the installer's CodePackages.bin, lists both packages.
                Assert.True(Shell.PumpUntil(() => shell.CodePackageCache.ContainsFile(standInFileName) && shell.CodePackageCache.ContainsFile(otherFileName), s_timeoutSeconds));
                shell.EthernetService.AddDevice(address);

                // The device at Main 1.2.0 is offered the package for it, Main 1.3.0; the dialog lists that one, not the other.
                Assert.True(Shell.PumpUntil(() => section.Devices.OfType<DeviceViewModel>().Any(d => d.IsFirmwareUpdateAvailable), s_timeoutSeconds));
                var device = shell.EthernetService.Devices.Single<EthernetDevice>();
                using (var update = new UpdateDeviceFirmwareViewModel(device, device.Key.ToString(), shell.CodePackageCache, shell.DeviceNameCache))
                {
                    Assert.Contains(update.CompatibleCodePackages, p => p.FileName == standInFileName);
                    Assert.DoesNotContain(update.CompatibleCodePackages, p => p.FileName == otherFileName);
                }
            }

            Directory.Delete(root, true);
        }

        /// <summary>
        /// The name of the file in the code package store that holds the package, as it was copied there.
        /// </summary>
        private static string StoredFileName(string package)
        {
            return Path.GetFileName(Directory.GetFiles(s_codePackageStore).Single(f => File.ReadAllBytes(f).SequenceEqual(File.ReadAllBytes(package))));
        }

        /// <summary>
        /// Runs the command, which shows the update's status window until it is closed, and closes that window as the
        /// user does once the update has ended (or the time is up). Returns the step the window showed last.
        /// </summary>
        private static string ExecuteAndCloseTheStatusWindowWhenDone(ParameterlessCommand command)
        {
            string step = null;
            var clock = Stopwatch.StartNew();
            var user = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
            user.Tick += (sender, e) =>
            {
                var window = System.Windows.Application.Current.Windows.OfType<UpdateDeviceFirmwareStatusView>().SingleOrDefault();
                if (window?.DataContext is UpdateDeviceFirmwareStatusViewModel status && ((status.UpdateInProgress && status.AllowClose) || clock.Elapsed.TotalSeconds > s_timeoutSeconds))
                {
                    user.Stop();
                    step = status.StepSummary;
                    window.Close();
                }
            };
            user.Start();
            command.Execute(null);
            user.Stop();
            return step;
        }

        /// <summary>
        /// The user before the message boxes: gives one answer to every question.
        /// </summary>
        private sealed class MessageBoxAnswers : IStyledMessageBoxHelper
        {
            private readonly System.Windows.MessageBoxResult m_answer;

            public MessageBoxAnswers(System.Windows.MessageBoxResult answer)
            {
                m_answer = answer;
            }

            public System.Collections.Generic.List<string> Questions { get; } = new System.Collections.Generic.List<string>();

            public System.Windows.MessageBoxResult Show(System.Windows.Window owner, string messageText, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon, System.Windows.Style messageBoxStyle) => Answer(messageText);

            public System.Windows.MessageBoxResult Show(System.Windows.Window owner, string messageText, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon, System.Windows.MessageBoxResult defaultResult) => Answer(messageText);

            public System.Windows.MessageBoxResult Show(System.Windows.Window owner, string messageText, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon) => Answer(messageText);

            private System.Windows.MessageBoxResult Answer(string messageText)
            {
                Questions.Add(messageText);
                return m_answer;
            }
        }

        [Fact]
        public void TheSectionMakesTheConnectedDeviceActiveWhenNoDeviceIsActive()
        {
            var address = IPAddress.Parse("127.0.0.56");
            using (DeviceStandIn.Start(address, new DeviceSettings { SerialNumber = 56 }, null))
            using (var shell = new Shell())
            {
                shell.EthernetService.AddDevice(address);
                Assert.True(Shell.PumpUntil(() => shell.EthernetService.Devices.Any<EthernetDevice>(d => d.State == DeviceStateType.Idle && d.IsConnected), s_timeoutSeconds));
                Assert.Null(shell.CommsManager.ActiveDevice);

                // The section opens with the device connected and none active.
                using (var section = shell.CreateDevicesSection())
                {
                    Assert.Equal(56, shell.CommsManager.ActiveDevice.SerialNumber);
                    Assert.Same(section.Devices.OfType<DeviceViewModel>().Single(), section.ActiveDeviceViewModel);
                }
            }
        }
    }
}
