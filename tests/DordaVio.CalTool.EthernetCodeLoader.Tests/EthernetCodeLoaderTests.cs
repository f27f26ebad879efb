using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using DordaVio.CalTool.EthernetCodeLoader.Device;
using DordaVio.Diagnostics;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.FirmwareUpdate;
using Stubs.Device;
using Xunit;
using ChpCodePackage = Qualefen.Chp.CodePackage.CodePackage;

namespace DordaVio.CalTool.EthernetCodeLoader.Tests
{
    /// <summary>
    /// The code loader as the calibration host starts it, against the device stand-in. The run goes
    /// up to the update window: that is WPF, which does not load here, so the start reaches it as a
    /// type load failure (caught by <see cref="Pump"/>) and the dispatcher goes on, as the window's own
    /// loop would.
    /// </summary>
    public sealed class EthernetCodeLoaderTests
    {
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
            Exception window = null;
            using (var host = new NamedPipeServerStream(pipeName, PipeDirection.In))
            {
                var reader = new Thread(() => ReadJournal(host, journal)) { IsBackground = true };
                reader.Start();
                RunOnDispatcher(() =>
                {
                    using (DeviceStandIn.Start(IPAddress.Parse("127.0.0.2")))
                    {
                        var service = CommandLine.Start(new[] { pipeName, "ECU", "127.0.0.42", "StandIn", "127.0.0.2" }, null);
                        window = Pump(() => { lock (journal) return journal.Contains("3 EthernetDevice StandIn #1001: Connecting main device"); });
                        service.Dispose();
                        // As the application's exit does: the pipe closes.
                        JournalAccessor.Instance.Dispose();
                    }
                });
                Assert.True(reader.Join(TimeSpan.FromSeconds(10)));
            }

            Assert.Contains("3 Application: Ethernet Code Loader started. ECU Device Name: ECU, ECU IP Address 127.0.0.42, CHP Device Name StandIn, CHP IP Address: 127.0.0.2", journal);
            Assert.Contains("3 EthernetDevice StandIn #1001: Connecting main device", journal);
            Assert.Contains("PresentationFramework", window.Message);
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
            var code = new byte[20000];
            new Random(1).NextBytes(code);
            var packagePath = SavePackage(code);
            var steps = new List<UpdateFirmwareStep>();
            UpdateFirmwareStep[] stepsToTheEnd = null;
            IDictionary<string, byte[]> received = null;

            RunOnDispatcher(() =>
            {
                // The device reports product 7 at 1.2.0 (what the package holds) once asked for its versions.
                using (var standIn = DeviceStandIn.Start(IPAddress.Parse("127.0.0.4"), new DeviceSettings { ProductVersions = "7:0x10010200" }, null))
                {
                    // With no pipe name the code loader runs without the host's journal.
                    var service = CommandLine.Start(new[] { string.Empty, "ECU", "127.0.0.44", "StandIn", "127.0.0.4" }, null);
                    var devices = (List<EthernetDevice>)typeof(EthernetConnectionService).GetField("m_devices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                    Pump(() => devices.Count == 1 && devices[0].IsConnected && devices[0].Components.Any(c => c.Name == "Main"));
                    var device = devices.Single();

                    // What the update view models do with the package picked (they hold WPF types, so the test does it).
                    ChpCodePackage package;
                    using (var stream = File.OpenRead(packagePath))
                    {
                        Assert.True(ChpCodePackage.TryLoad(stream, new System.Version(11, 0), out package, out _));
                    }
                    Assert.True(device.IsFirmwarePackageCompatible(package.Properties));
                    var codeFile = package.Manifest.CodeFiles.Single();
                    var payload = new CodeLoadingPayload(codeFile, package.GetCodeStream(codeFile), new[] { new ComponentVersion("Main", new System.Version(1, 2, 0, 0), "1.2.0.0", null) }) { IsLastPayload = true };
                    var operation = new UpdateEthernetFirmwareOperation(new[] { payload }, package, TimeSpan.FromSeconds(package.Manifest.SendTimeoutSeconds));
                    operation.StepChanged += (sender, e) => steps.Add(operation.Step);
                    device.BeginFirmwareUpdate(operation);
                    Pump(() => steps.Intersect(new[] { UpdateFirmwareStep.Completed, UpdateFirmwareStep.Error, UpdateFirmwareStep.TimedOut }).Any());
                    stepsToTheEnd = steps.ToArray();
                    received = standIn.ReceivedCodeFiles;
                    service.Dispose();
                    package.Dispose();
                }
            });

            // The device restarts once programmed; the update then finds the package's version on it.
            Assert.Equal(new[] { UpdateFirmwareStep.ValidatingFileVersion, UpdateFirmwareStep.Completed }, stepsToTheEnd.Skip(stepsToTheEnd.Length - 2).ToArray());
            Assert.Equal(code, received["Main.bin"]);
        }

        [Fact]
        public void StartWithAWrongArgumentCountStartsNothing()
        {
            var entries = new List<string>();
            EventHandler<LogEventArgs> added = (sender, e) => entries.Add(e.Description);
            Log.Added += added;
            try
            {
                // The application then shuts down with -1.
                Assert.Null(CommandLine.Start(new[] { "Journal", "ECU", "127.0.0.42", "StandIn" }, null));
            }
            finally
            {
                Log.Added -= added;
            }
            Assert.Contains("Incorrect number of arguments: 4", entries);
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

        /// <summary>
        /// A code package made with 002: one code file, Main 1.2.0.0, and the metadata package naming the device type.
        /// </summary>
        private static string SavePackage(byte[] code)
        {
            var folder = Path.Combine(s_applicationData, "Package");
            Directory.CreateDirectory(folder);
            return FirmwarePackage.Save(folder, code);
        }

        /// <summary>
        /// Runs on a thread of its own, whose dispatcher the code loader's objects use.
        /// </summary>
        private static void RunOnDispatcher(Action action)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(90)));
            Assert.Null(failure);
        }

        /// <summary>
        /// Runs the dispatcher until <paramref name="done"/> (at most 40 seconds); returns the failure to
        /// load the update window, if the run got there.
        /// </summary>
        private static Exception Pump(Func<bool> done)
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            var end = DateTime.UtcNow.AddSeconds(40);
            Exception window = null;
            while (!done() && DateTime.UtcNow < end)
            {
                var frame = new DispatcherFrame();
                using (new Timer(unused => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false)), null, 100, Timeout.Infinite))
                {
                    try
                    {
                        Dispatcher.PushFrame(frame);
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException is TypeLoadException)
                    {
                        window = ex.InnerException;
                    }
                }
            }
            Assert.True(done());
            return window;
        }
    }
}
