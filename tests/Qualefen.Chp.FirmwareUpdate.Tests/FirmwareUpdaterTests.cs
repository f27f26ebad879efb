using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using DordaVio.CodeLoading;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.Communication.Discovery;
using Stubs.Device;
using Xunit;

namespace Qualefen.Chp.FirmwareUpdate.Tests
{
    /// <summary>
    /// Updates the device stand-in the way the program's device object does: it finds the device by
    /// discovery, hands the updater its utility socket, endpoints and presence context, and passes on
    /// the components the device reports.
    /// </summary>
    public sealed class FirmwareUpdaterTests : IDisposable
    {
        readonly string m_folder = Path.Combine(Path.GetTempPath(), "FirmwareUpdaterTests_" + Guid.NewGuid().ToString("N"));

        public FirmwareUpdaterTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void UpdateRunsItsStepsInOrderSendsTheCodeFileAndSucceeds()
        {
            var code = new byte[20000];
            new Random(1).NextBytes(code);
            // Code for product 7 at 1.2.0 in the device stand-in's layout (see stubs/Device/Program.cs), which it programs.
            new byte[] { (byte)'S', (byte)'I', (byte)'F', (byte)'W', 0, 0, 0, 7, 0x10, 1, 2, 0 }.CopyTo(code, 0);

            var result = Update(IPAddress.Parse("127.0.0.61"), "CODE", code);

            // The transfer step is entered only if the device reports progress while the file is on its way.
            Assert.Equal(new[] { UpdateFirmwareStep.CheckingDeviceCapabilities, UpdateFirmwareStep.DeletingSetup, UpdateFirmwareStep.PreparingFileForSend,
                UpdateFirmwareStep.WaitingForFileRequest, UpdateFirmwareStep.WaitingForPostUpdateProgramming, UpdateFirmwareStep.ValidatingFileVersion,
                UpdateFirmwareStep.Completed }, result.Steps.Where(step => step != UpdateFirmwareStep.TransferringFile).ToArray());
            Assert.True(result.Completed);
            Assert.Equal(code, result.ReceivedCodeFiles["Main.bin"]);
        }

        [Fact]
        public void UpdateWithAPackageThatDoesNotFitTheDeviceEndsWithTheReportedError()
        {
            var result = Update(IPAddress.Parse("127.0.0.62"), "FPGA", new byte[] { 1, 2, 3 });

            Assert.False(result.Completed);
            Assert.Equal(UpdateFirmwareStep.Error, result.Steps.Last());
            Assert.Equal("Device Error: The section name is not recognised by this device.", result.Summary);
            Assert.Empty(result.ReceivedCodeFiles);
        }

        sealed class Result
        {
            public List<UpdateFirmwareStep> Steps = new List<UpdateFirmwareStep>();
            public bool Completed;
            public string Summary;
            public IDictionary<string, byte[]> ReceivedCodeFiles;
        }

        sealed class ReportedComponent : IFirmwareUpdateDeviceComponent
        {
            public string Name { get; set; }
            public string VersionDescription { get; set; }
            public System.Version Version { get; set; }
        }

        /// <summary>
        /// Updates a stand-in that takes code for its CODE section with a package holding one code
        /// file, Main 1.2.0.0, for the given section. Runs on a thread of its own with a dispatcher.
        /// </summary>
        Result Update(IPAddress address, string section, byte[] code)
        {
            File.WriteAllBytes(Path.Combine(m_folder, "Main.bin"), code);
            var codeFile = new CodeFile { DisplayName = "Main", Path = "Main.bin", Section = section };
            codeFile.Content.Add(new CodePackage.Version { Number = "1.2.0.0" });
            var codeFiles = new CodeFiles();
            codeFiles.Content.Add(codeFile);
            var manifest = new CodePackageManifest { Title = "Firmware", MinimumToolsetVersion = "8.0" };
            manifest.Content.Add(codeFiles);

            Result result = null;
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = Update(address, manifest, codeFile);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(90)));
            Assert.Null(failure);
            return result;
        }

        Result Update(IPAddress address, CodePackageManifest manifest, CodeFile codeFile)
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            var frame = new DispatcherFrame();
            Action stop = () => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false));
            var settings = new DeviceSettings { Sections = "CODE" };
            var result = new Result();

            using (var device = DeviceStandIn.Start(address, settings, null))
            using (var compatibilityCache = new FirmwareCompatibilityCache(Path.Combine(m_folder, "Compatibility.bin")))
            using (var discovery = new EthernetDiscovery(compatibilityCache, false))
            using (new Timer(unused => stop(), null, TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan))
            using (var package = CodePackage.CodePackage.Create(manifest, m_folder))
            {
                ((INotifyCollectionChanged)discovery.DevicesOnNetwork).CollectionChanged += (sender, e) =>
                {
                    if (discovery.DevicesOnNetwork.Count > 0)
                    {
                        stop();
                    }
                };
                discovery.AddRemoteAddress(address);
                discovery.Start();
                Dispatcher.PushFrame(frame);
                var key = discovery.DevicesOnNetwork.OfType<DeviceInfo>().First();

                var payload = new CodeLoadingPayload(codeFile, package.GetCodeStream(codeFile), new[] { new ComponentVersion("Main", new System.Version(1, 2, 0, 0), "1.2.0.0", null) });
                var operation = new UpdateEthernetFirmwareOperation(new[] { payload }, package, TimeSpan.FromSeconds(60));
                var reported = new[] { new ReportedComponent { Name = "Main", VersionDescription = "1.2.0.0", Version = new System.Version(1, 2, 0, 0) } };
                using (var utilitySocketHandler = new OSUtilitySocketHandler(key.ToString(), key.IsLittleEndian))
                using (var updater = new FirmwareUpdater(key, new CodeLoader(key.IsLittleEndian), operation, TimeSpan.FromSeconds(60), false, () => true, null))
                {
                    operation.StepChanged += (sender, e) =>
                    {
                        lock (result.Steps)
                        {
                            result.Steps.Add(operation.Step);
                        }
                        // The components the device reports reach the updater while it waits for the file request.
                        if (operation.Step == UpdateFirmwareStep.WaitingForFileRequest)
                        {
                            updater.UpdateComponents(new string[0], reported);
                        }
                    };
                    updater.Completed += (sender, e) => { result.Completed = true; stop(); };
                    updater.Error += (sender, e) => stop();
                    utilitySocketHandler.Start(new IPEndPoint(IPAddress.Any, 0), false);

                    frame = new DispatcherFrame();
                    updater.Initialize(utilitySocketHandler, new Dictionary<string, IPEndPoint> { { string.Empty, new IPEndPoint(address, settings.OSPort) } }, discovery.GetContext(key));
                    Dispatcher.PushFrame(frame);
                    result.Summary = operation.Summary;
                }
                result.ReceivedCodeFiles = device.ReceivedCodeFiles;
            }
            return result;
        }
    }
}
