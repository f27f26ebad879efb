using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DordaVio.CalTool.EthernetCodeLoader.Properties;
using DordaVio.CalTool.EthernetCodeLoader.ViewModels;
using DordaVio.CalTool.EthernetCodeLoader.Views;
using DordaVio.DataAccess.Tests;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.Tests;
using Qualefen.Chp.FirmwareUpdate;
using Stubs.Device;
using Xunit;

namespace DordaVio.CalTool.EthernetCodeLoader.Tests
{
    /// <summary>
    /// The code loader as the calibration host starts it, against the device stand-in: its application (App) started
    /// with the host's arguments on a thread of its own, whose dispatcher runs the update window (the WPF stand-ins
    /// draw nothing), where the test plays the user until the application has exited.
    /// </summary>
    public sealed class EthernetCodeLoaderTests
    {
        private const int s_timeoutSeconds = 40;

        private static readonly string s_applicationData = Path.Combine(Path.GetTempPath(), "EthernetCodeLoaderTests");

        static EthernetCodeLoaderTests()
        {
            // The code loader keeps its caches in the user's application data: here a folder of the tests' own.
            if (Directory.Exists(s_applicationData))
            {
                Directory.Delete(s_applicationData, true);
            }
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", s_applicationData);
        }

        [Fact]
        public void StartWithFiveArgumentsSendsTheLogOverThePipeFindsTheDeviceAndConnects()
        {
            var pipeName = "EthernetCodeLoaderTests_" + Guid.NewGuid().ToString("N");
            var journal = new List<string>();
            using (var host = new NamedPipeServerStream(pipeName, PipeDirection.In))
            {
                var reader = new Thread(() => ReadJournal(host, journal)) { IsBackground = true };
                reader.Start();
                // The journal is the process's, and an application's exit disposes it: as a process of its own would,
                // this run starts with a new one.
                typeof(JournalAccessor).GetField("s_instance", BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, new Lazy<JournalAccessor>(() => (JournalAccessor)Activator.CreateInstance(typeof(JournalAccessor), true)));
                using (DeviceStandIn.Start(IPAddress.Parse("127.0.0.2")))
                {
                    // Once connected, the user closes the window; the application then exits, closing the pipe.
                    Run(new[] { pipeName, "ECU", "127.0.0.42", "StandIn", "127.0.0.2" }, (window, update) =>
                    {
                        Assert.True(Shell.PumpUntil(() => update.IsConnected, s_timeoutSeconds));
                        update.CloseDialogCommand.Execute(window);
                    });
                }
                Assert.True(reader.Join(TimeSpan.FromSeconds(10)));
            }

            Assert.Contains("3 Application: Ethernet Code Loader started. ECU Device Name: ECU, ECU IP Address 127.0.0.42, CHP Device Name StandIn, CHP IP Address: 127.0.0.2", journal);
            Assert.Contains("3 EthernetDevice StandIn #1001: Connecting main device", journal);
            Assert.Contains("3 Application: Closing Ethernet Code Loader", journal);
        }

        [Fact]
        public void UpdateLoadsACodePackageMadeWith002IntoTheDevice()
        {
            // The firmware information loader (006) keeps the component names by product number here.
            var store = Directory.CreateDirectory(Path.Combine(s_applicationData, "Qualefen", "CalTool")).FullName;
            using (var componentCache = new FirmwareComponentCache(Path.Combine(store, "Components.bin")))
            {
                componentCache.Add("7", "Main");
            }
            var code = FirmwarePackage.Code(new Version(1, 2, 0));
            // The package as an import of an earlier run left it, in the code loader's package store.
            var folder = Directory.CreateDirectory(Path.Combine(s_applicationData, "Package")).FullName;
            var packages = Directory.CreateDirectory(Path.Combine(s_applicationData, "Code Packages")).FullName;
            File.Copy(FirmwarePackage.Save(folder, code), Path.Combine(packages, "Firmware.code"));
            string step = null;
            IDictionary<string, byte[]> received;

            // The device reports product 7 at 1.2.0, what the package holds: the user forces the update.
            using (var standIn = DeviceStandIn.Start(IPAddress.Parse("127.0.0.4"), new DeviceSettings { ProductVersions = "7:0x10010200" }, null))
            {
                // With no pipe name the code loader runs without the host's journal.
                Run(new[] { string.Empty, "ECU", "127.0.0.44", "StandIn", "127.0.0.4" }, (window, update) =>
                {
                    Assert.True(Shell.PumpUntil(() => update.IsConnected && update.Components.Any(c => c.Name == "Main"), s_timeoutSeconds));
                    update.SelectedCompatibleCodePackage = Assert.Single(update.CompatibleCodePackages);
                    Assert.True(Shell.PumpUntil(() => !update.IsLoadingCodePackage, s_timeoutSeconds));
                    update.ForceUpdate = true;
                    try
                    {
                        // The update's status window shows until the user closes it, once the update has ended.
                        var user = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                        user.Tick += (sender, e) =>
                        {
                            var statusWindow = Application.Current.Windows.OfType<UpdateDeviceFirmwareStatusView>().SingleOrDefault();
                            if (statusWindow?.DataContext is UpdateDeviceFirmwareStatusViewModel status && status.AllowClose)
                            {
                                user.Stop();
                                step = status.StepSummary;
                                status.CloseDialogCommand.Execute(statusWindow);
                            }
                        };
                        user.Start();
                        Assert.True(update.UpdateCommand.CanExecute(null));
                        update.UpdateCommand.Execute(null);
                    }
                    finally
                    {
                        update.ForceUpdate = false;
                    }
                });
                received = standIn.ReceivedCodeFiles;
            }

            // The device restarts once programmed; the update then finds the package's version on it.
            Assert.Equal(Resources.UpdateFirmwareStep_Completed, step);
            Assert.Equal(code, received["Main.bin"]);
        }

        [Fact]
        public void AnAutoCodingDeviceWithATwoPartApplicationVersionListsItsComponents()
        {
            using (DeviceStandIn.Start(IPAddress.Parse("127.0.0.5"), new DeviceSettings { MetafileName = "Model@Project", ApplicationVersion = "1.2" }, null))
            {
                Run(new[] { string.Empty, "ECU", "127.0.0.45", "StandIn", "127.0.0.5" }, (window, update) =>
                {
                    Assert.True(Shell.PumpUntil(() => update.IsConnected && update.Components.Any(c => c.Name == "Application"), s_timeoutSeconds));
                    update.CloseDialogCommand.Execute(window);
                });
            }
        }

        [Fact]
        public void StartWithAWrongArgumentCountLogsItAndExits()
        {
            var log = Run(new[] { "Journal", "ECU", "127.0.0.42", "StandIn" }, null);

            Assert.Contains("Application: Incorrect number of arguments: 4", log);
            Assert.DoesNotContain(log, entry => entry.StartsWith("Application: Ethernet Code Loader started", StringComparison.Ordinal));
            Assert.Contains("Application: Closing Ethernet Code Loader", log);
        }

        /// <summary>
        /// Runs the code loader on a thread of its own: the application made and started with the arguments (as WPF's
        /// Run hands the command line to OnStartup), and its dispatcher run until the application has exited.
        /// <paramref name="user"/> plays the user on the update window once it shows. Returns the log, each entry as
        /// "source: text".
        /// </summary>
        private static List<string> Run(string[] args, Action<MainWindow, UpdateDeviceFirmwareViewModel> user)
        {
            var log = new List<string>();
            EventHandler<LogEventArgs> added = (sender, e) =>
            {
                lock (log)
                {
                    log.Add(e.Source + ": " + e.Description);
                }
            };
            Log.Added += added;
            try
            {
                Sta.Run(() =>
                {
                    var app = new App();
                    var shown = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                    shown.Tick += (sender, e) =>
                    {
                        var window = Application.Current.Windows.OfType<MainWindow>().SingleOrDefault();
                        if (window?.DataContext is UpdateDeviceFirmwareViewModel update)
                        {
                            shown.Stop();
                            user(window, update);
                        }
                    };
                    shown.Start();
                    var startup = Activator.CreateInstance(typeof(StartupEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { args }, null);
                    typeof(App).GetMethod("OnStartup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new[] { startup });
                    Assert.True(Shell.PumpUntil(() => { lock (log) return log.Contains("Log: Log ended"); }, s_timeoutSeconds * 2));
                    shown.Stop();
                }, s_timeoutSeconds * 3);
            }
            finally
            {
                Log.Added -= added;
            }
            return log;
        }

        /// <summary>
        /// Reads the host's side of the journal pipe until it closes: each entry as "severity source: text".
        /// </summary>
        private static void ReadJournal(NamedPipeServerStream pipe, List<string> journal)
        {
            pipe.WaitForConnection();
            var size = new byte[4];
            while (pipe.Read(size, 0, 4) == 4)
            {
                var entry = new byte[BitConverter.ToInt32(size, 0) - 4];
                for (var read = 0; read < entry.Length;)
                {
                    read += pipe.Read(entry, read, entry.Length - read);
                }
                var captionLength = BitConverter.ToInt32(entry, 8);
                var caption = Encoding.Unicode.GetString(entry, 12, captionLength);
                var description = Encoding.Unicode.GetString(entry, 16 + captionLength, BitConverter.ToInt32(entry, 12 + captionLength));
                lock (journal)
                {
                    journal.Add(BitConverter.ToInt32(entry, 4) + " " + description + ": " + caption);
                }
            }
        }
    }
}
