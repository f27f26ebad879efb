using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Ethernet.Tests;
using DordaVio.Toolset.FileHandling;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Backup;
using DordaVio.Toolset.Setups.ViewModels.Home;
using DordaVio.Toolset.Setups.ViewModels.Nodes;
using DordaVio.Toolset.Shell;
using DordaVio.Toolset.Shell.Setup;
using DordaVio.Toolset.Shell.Setup.Comparison;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;
using DordaVio.Toolset.Shell.Setup.Comparison.Views;
using DordaVio.Toolset.Shell.Setup.Tags;
using Stubs.Device;
using Xunit;
using MathNode = DordaVio.Toolset.Setups.Nodes.MathNode;

namespace DordaVio.Toolset.Shell.Tests
{
    // The shell's own internal Assert (seen through InternalsVisibleTo) would hide xunit's.
    using Assert = Xunit.Assert;

    /// <summary>
    /// The setups section as the shell makes it (ShellViewModel), over the shell's services (<see cref="Shell"/>) and
    /// the metadata of the stand-in device, with the user's store (and so the setup repository) in a folder of the
    /// test run. Dialogs are never shown: message boxes are answered OK, the versions window is read.
    /// </summary>
    internal sealed class SetupSection : IDisposable, ICurrentApplicationWrapper, IStyledMessageBoxHelper, IManageSetupVersionsDisplayer
    {
        private static readonly string s_store = Path.Combine(Path.GetTempPath(), "ShellSetupTests" + Guid.NewGuid().ToString("N"));

        private readonly List<IDisposable> m_disposables = new List<IDisposable>();

        static SetupSection()
        {
            // The user's store (ApplicationDetails.RootStore) lies under the local application data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", s_store);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                try
                {
                    Directory.Delete(s_store, true);
                }
                catch (IOException)
                {
                }
            };
            // The repository saves the shell's settings (its collapsed groups) as it closes; Mono's WindowsBase reads
            // no default window place or size from them (its converters give null), and writes only given ones.
            Properties.Settings.Default.WindowLocation = new Point(0, 0);
            Properties.Settings.Default.WindowSize = new Size(800, 600);
        }

        public SetupSection()
        {
            Shell = Own(new Shell());
            string folder = Shell.Folder;
            var deviceNameCache = Own(new DeviceNameCache(Path.Combine(folder, "SetupDeviceNames.bin")));
            var diagnosticOptions = new DiagnosticOptions(Path.Combine(folder, "SetupDiagnostics.bin"));
            var channelDatabase = new ChannelDatabase();
            // The shell hands its options to each metadata domain, whose code sponsors their lease: the metadata
            // runs in this domain here, so the options are marshalled as if handed over.
            System.Runtime.Remoting.RemotingServices.Marshal(diagnosticOptions);
            // Mono checks a file's sharing only after open() made it, so the cache's own watcher, opening each new info
            // file, can fail the install (a Mono-only race, see MetadataCacheTests): the cache runs without it.
            string watcher = Environment.GetEnvironmentVariable("MONO_MANAGED_WATCHER");
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
            try
            {
                MetadataCache = Own(new MetadataCache(StandInMetadata.CacheFolder, false, channelDatabase, deviceNameCache, diagnosticOptions, false));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", watcher);
            }
            // The stand-in's metadata package, installed as the metadata installer does.
            StandInMetadata.Install(MetadataCache, channelDatabase, diagnosticOptions);
            Own(new MetadataSpecificApp(IntPtr.Zero, Shell.CommsManager, deviceNameCache));

            string hidden = ApplicationDetails.HiddenStore;
            var backups = ApplicationDetails.GetHiddenSubStore("Backed Up Setups");
            Section = Own(new SetupSectionViewModel(MetadataCache, deviceNameCache, Shell.CommsManager, this, this,
                new AutoSetupBackupFactory(backups, FileManipulator.Instance),
                new SetupRestore(SetupSectionViewModel.SetupsDirectory, backups, FileManipulator.Instance),
                diagnosticOptions,
                new DismissedSetupUpdatesCache(Path.Combine(hidden, "Dismissed" + Guid.NewGuid().ToString("N")), MetadataCache),
                Own(new SetupOptions(Path.Combine(hidden, "SetupOptions" + Guid.NewGuid().ToString("N")), false)),
                new TagsDialogDisplayer(this),
                Own(new FavoriteSetups(Path.Combine(hidden, "Favorites" + Guid.NewGuid().ToString("N")))),
                new SetupsColumnOptionsDisplayer(this),
                this,
                SetupVersionControl.Instance,
                FileDialogDisplayer.Instance,
                new SetupComparisonDialogDisplayer(this, this),
                new ChangelogDialogDisplayer(this),
                Own(new TagColorCache(Path.Combine(hidden, "Tags" + Guid.NewGuid().ToString("N"))))));
            Section.Initialize();
        }

        public Shell Shell { get; }

        public MetadataCache MetadataCache { get; }

        public SetupSectionViewModel Section { get; }

        public SetupRepositoryViewModel Repository => (SetupRepositoryViewModel)Section.SetupRepository;

        /// <summary>The versions (version, manufacturer version) the last version window listed.</summary>
        public List<Tuple<int, int>> ListedVersions { get; } = new List<Tuple<int, int>>();

        public void ShowManageSetupVersions(IManageSetupVersionsViewModel viewModel)
        {
            ListedVersions.Clear();
            ListedVersions.AddRange(viewModel.Versions.Select(version => Tuple.Create(version.Version, version.ManufacturerVersion)));
        }

        public Window MainWindow { get; set; } = new Window();

        public event SessionEndingCancelEventHandler SessionEnding
        {
            add { }
            remove { }
        }

        public object FindResource(object resourceKey) => null;

        public MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle) => MessageBoxResult.OK;

        public MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) => MessageBoxResult.OK;

        public MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon) => MessageBoxResult.OK;

        /// <summary>Makes a setup through the shell's create view model; gives its file in the repository.</summary>
        public string CreateSetup(string name)
        {
            var create = new CreateSetupViewModel(MetadataCache, new DismissedSetupUpdatesCache(Path.Combine(Shell.Folder, "Dismissed"), MetadataCache),
                new DeviceNameCache(Path.Combine(Shell.Folder, "CreateNames.bin")), Repository) { Name = name };
            create.CreateCommand.Execute(null);
            Assert.True(create.IsComplete);
            return Path.Combine(SetupSectionViewModel.SetupsDirectory, name + MetadataPackage.FileExtensionWithPeriod);
        }

        /// <summary>
        /// Makes two setups whose math node holds one channel, of equation 1 in the first and 2 in the second, and compares
        /// them from the setup list; gives the second's file.
        /// </summary>
        public SetupComparisonViewModel CompareTwoSetupsDifferingInOneEquation(out string second)
        {
            string first = CreateSetup(SetupTests.NewName());
            second = CreateSetup(SetupTests.NewName());
            Write(first, setup => setup.SetupNodes.OfType<MathNode>().Single().Channels.Add("Speed", MathNode.MathChannelType).Function.Equation = "1");
            Write(second, setup => setup.SetupNodes.OfType<MathNode>().Single().Channels.Add("Speed", MathNode.MathChannelType).Function.Equation = "2");

            Repository.SelectedSetups.Clear();
            foreach (string file in new[] { first, second })
                Repository.SelectedSetups.Add(Repository.SetupsInRepository.Single(setup => setup.FilePath == file));
            Repository.CompareSetupsCommand.Execute(null);
            return Assert.IsType<SetupComparisonViewModel>(Assert.Single(Section.OpenSetupComparisons));
        }

        /// <summary>Gets the editor of an open setup (its inner view model's; the metadata runs in this domain here).</summary>
        public static SetupEditorViewModel Editor(OuterSetupViewModel setup)
        {
            object inner = typeof(OuterSetupViewModel).GetField("m_innerViewModel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(setup);
            return (SetupEditorViewModel)inner.GetType().GetField("m_setupEditorViewModel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(inner);
        }

        /// <summary>Changes a setup file as the setups part opens and saves it (its lock data renewed as the shell's are).</summary>
        public static void Write(string file, Action<Setups.Setup> change)
        {
            using (var package = new SetupPackage(file, SetupPackage.GetDeviceFromConfiguration(), relock: ComponentManager.Instance.CheckAndRelockSetup))
            {
                change(package.Setup);
                package.SaveToCurrentPackage();
            }
        }

        /// <summary>Reads a setup file as the setups part opens it, for the device of the metadata.</summary>
        public static T Read<T>(string file, Func<Setups.Setup, T> read)
        {
            using (var package = new SetupPackage(file, SetupPackage.GetDeviceFromConfiguration()))
                return read(package.Setup);
        }

        private T Own<T>(T disposable) where T : IDisposable
        {
            m_disposables.Insert(0, disposable);
            return disposable;
        }

        public void Dispose()
        {
            foreach (var disposable in m_disposables)
                disposable.Dispose();
        }
    }

    /// <summary>
    /// The setups section of the shell (the setup repository, the setup editor's outer and inner view models, the
    /// comparison and the versions) over the setups part, with the repository in a folder of the test run.
    /// </summary>
    public sealed class SetupTests
    {
        // The discovery handlers send every 5 s, so a device added by address is found within about 15 s.
        private const int s_timeoutSeconds = 40;

        internal static string NewName() => "Setup" + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void ANewSetupIsMadeForTheChosenDeviceAndListedInTheRepository()
        {
            using (var section = new SetupSection())
            {
                string name = NewName();
                string file = section.CreateSetup(name);

                Assert.True(File.Exists(file));
                var listed = section.Repository.SetupsInRepository.Single(setup => setup.Name == name);
                Assert.Equal(file, listed.FilePath);
                Assert.Contains(listed, section.Repository.SelectedSetups);
                using (var package = MetadataPackage.OpenRead(file))
                    Assert.Equal("StandIn", package.MetadataKey.MetadataName);
            }
        }

        [Fact]
        public void ANewSetupNeedsANameThatIsAValidFileNameNotYetInTheRepository()
        {
            using (var section = new SetupSection())
            {
                string taken = NewName();
                section.CreateSetup(taken);
                var create = new CreateSetupViewModel(section.MetadataCache, new DismissedSetupUpdatesCache(Path.Combine(section.Shell.Folder, "Dismissed"), section.MetadataCache),
                    section.Shell.DeviceNameCache, section.Repository);

                foreach (string name in new[] { "", "  ", "a" + Path.GetInvalidFileNameChars()[0], taken })
                {
                    create.Name = name;
                    Assert.NotEmpty(create.Error);
                    Assert.True(create.CreateCommand.IsExecuteDisabled);
                }

                create.Name = NewName();
                Assert.Empty(create.Error);
                Assert.False(create.CreateCommand.IsExecuteDisabled);
            }
        }

        [Fact]
        public void AChannelAddedAndNamedInTheEditorIsSavedToTheSetupFile()
        {
            string file;
            using (var section = new SetupSection())
            {
                file = section.CreateSetup(NewName());
                var setup = (OuterSetupViewModel)section.Section.OpenSetup(file, true, false);
                var navigation = SetupSection.Editor(setup).NavigationServiceViewModel;
                // The editor opens on the setup's home page (its root folder's), not on an error page.
                Assert.IsType<HomeRootViewModel>(navigation.NavigationService.CurrentRootViewModel);

                // The math node's page, from the editor's list of nodes, and a channel added and named on it.
                navigation.NavigationService.NavigateTo(navigation.Nodes.Single(node => node.Node is MathNode).Node);
                var math = Assert.IsType<MathNodeRootViewModel>(navigation.NavigationService.CurrentRootViewModel);
                math.AddMathChannelCommand.Execute(null);
                math.MathChannels.Items.Single().Channel.Name = "Speed";
                Assert.True(setup.HasUnsavedChanges);
                Assert.EndsWith("*", setup.Title);

                Assert.True(section.Section.SaveSetup(setup));
                Assert.False(setup.HasUnsavedChanges);
            }

            Assert.Equal(new[] { "Speed" }, SetupSection.Read(file, setup => setup.SetupNodes.OfType<MathNode>().Single().Channels.Select(channel => channel.Name).ToList()));
        }

        [Fact]
        public void TwoSetupsThatDifferInOneEquationCompareWithThatOneDifference()
        {
            using (var section = new SetupSection())
            {
                var comparison = section.CompareTwoSetupsDifferingInOneEquation(out _);
                Assert.True(comparison.HasDifferences);
                var differences = comparison.NodePairs.SelectMany(pair => pair.RecursiveChildrenIncludingSelf).SelectMany(pair => pair.Properties)
                    .Where(property => property.State != SetupComparisonState.NoDifferences).ToList();
                var difference = Assert.Single(differences);
                Assert.Equal(new object[] { "1", "2" }, new[] { difference.SourceValue, difference.TargetValue });
                // The pair that holds the difference offers to replace it in the target (a text of SetupComparisonResources).
                var pair = comparison.NodePairs.SelectMany(node => node.RecursiveChildrenIncludingSelf).Single(child => child.Properties.Contains(difference));
                Assert.Equal("Replace {0} and {1}", Assert.IsAssignableFrom<ObjectPairViewModel>(pair).MergeSelectorText);
            }
        }

        [Fact]
        public void ANodeChosenInAComparisonMakesAMergeFileThatCarriesItIntoAnotherSetup()
        {
            using (var section = new SetupSection())
            {
                var comparison = section.CompareTwoSetupsDifferingInOneEquation(out string second);

                // The math node differs, and both setups' reports let it merge; chosen in merge mode, it makes a merge file.
                var math = comparison.NodePairs.Single(pair => pair.State == SetupComparisonState.Differences);
                Assert.True(math.PairCanBeMerged);
                comparison.IsInMergeMode = true;
                Assert.True(comparison.CreateMergeFile.IsExecuteDisabled);
                math.IsSelectedForMerge = true;
                Assert.False(comparison.CreateMergeFile.IsExecuteDisabled);

                // The user names the merge file in the dialog the command shows, and creates it.
                string name = NewName();
                Action nameAndCreate = null;
                nameAndCreate = () =>
                {
                    var window = Application.Current.Windows.OfType<CreateMergeFileWindow>().SingleOrDefault();
                    if (window == null)
                    {
                        Thread.Sleep(10);
                        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, nameAndCreate);
                        return;
                    }
                    var create = (CreateMergeFileViewModel)window.DataContext;
                    create.Name = name;
                    create.CreateCommand.Execute(null);
                };
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, nameAndCreate);
                comparison.CreateMergeFile.Execute(null);

                // Applied as the setups part applies merge files, it gives the second setup the first one's equation.
                using (var mergeFile = new MergeFile(Path.Combine(MergeFile.MergeFilesDirectory, name + MergeFile.FileExtensionWithPeriod)))
                    SetupSection.Write(second, setup => Assert.Equal(MergeResult.Succeeded, MergeInstructions.Apply(setup, mergeFile.MergeInstructions)));
                Assert.Equal("1", SetupSection.Read(second, setup => setup.SetupNodes.OfType<MathNode>().Single().Channels.Single().Function.Equation));
            }
        }

        [Fact]
        public void ASavedSetupIsListedAsItIsAndOpeningItFromTheRepositoryAsksForAVariant()
        {
            using (var section = new SetupSection())
            {
                string name = NewName();
                string file = section.CreateSetup(name);
                var listed = section.Repository.SetupsInRepository.Single(setup => setup.FilePath == file);

                // Neither corrupt nor empty (its state is told by no text), and not locked.
                Assert.Equal(string.Empty, listed.StateText);
                Assert.Equal(SetupInRepositoryState.Normal, listed.State);
                Assert.False(listed.IsLocked);

                // A setup without a variant takes one before it opens from the repository: the user is offered the
                // variants of its device (the stand-in's has none) and closes the window.
                ChangeVariantWindow asked = null;
                Action closeWhenAsked = null;
                closeWhenAsked = () =>
                {
                    asked = Application.Current.Windows.OfType<ChangeVariantWindow>().SingleOrDefault();
                    if (asked != null)
                        ((BaseChangeVariantViewModel)asked.DataContext).CancelCommand.Execute(null);
                    else
                        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, closeWhenAsked);
                };
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, closeWhenAsked);
                section.Repository.OpenSetupsCommand.Execute(null);

                Assert.Contains(name, asked.Title);
                var offered = Assert.Single(((BaseChangeVariantViewModel)asked.DataContext).Variants.Cast<VariantViewModel>());
                Assert.True(offered.IsNullVariant && offered.IsCurrent);
                Assert.Equal(SetupInRepositoryState.Normal, listed.State);
            }
        }

        [Fact]
        public void AReopenedSetupIsUnchangedAndKeepsItsIdentifier()
        {
            using (var section = new SetupSection())
            {
                string file = section.CreateSetup(NewName());
                SetupSection.Write(file, setup => setup.SetupNodes.OfType<MathNode>().Single().Channels.Add("Speed", MathNode.MathChannelType));
                Guid saved;
                using (var package = MetadataPackage.OpenRead(file))
                    saved = package.UniqueIdentifier;

                var reopened = (OuterSetupViewModel)section.Section.OpenSetup(file, true, false);
                Assert.False(reopened.HasUnsavedChanges);
                Assert.False(reopened.Title.EndsWith("*", StringComparison.Ordinal), reopened.Title);
                // What is saved (and sent) is the setup it was.
                Assert.True(section.Section.SaveSetup(reopened));
                using (var package = MetadataPackage.OpenRead(file))
                    Assert.Equal(saved, package.UniqueIdentifier);
            }
        }

        [Fact]
        public void OneSetupComparesAloneWithAnEmptySetup()
        {
            using (var section = new SetupSection())
            {
                string file = section.CreateSetup(NewName());
                SetupSection.Write(file, setup => setup.SetupNodes.OfType<MathNode>().Single().Channels.Add("Speed", MathNode.MathChannelType));

                section.Repository.SelectedSetups.Clear();
                section.Repository.SelectedSetups.Add(section.Repository.SetupsInRepository.Single(setup => setup.FilePath == file));
                section.Repository.CompareSetupsCommand.Execute(null);

                var comparison = Assert.IsType<SetupComparisonViewModel>(Assert.Single(section.Section.OpenSetupComparisons));
                Assert.True(comparison.IsSingleSetup);
                // The setup's channel is what the empty setup lacks.
                Assert.True(comparison.HasDifferences);
            }
        }

        [Fact]
        public void AVersionMadeInTheEditorIsListedAmongTheSetupsVersions()
        {
            using (var section = new SetupSection())
            {
                string file = section.CreateSetup(NewName());
                var setup = (OuterSetupViewModel)section.Section.OpenSetup(file, true, false);
                var versionControl = SetupSection.Editor(setup).VersionControlViewModel;
                Assert.Equal(1, versionControl.Version);

                versionControl.IncrementVersionCommand.Execute(null);
                Assert.Equal(1, setup.Version);
                Assert.Equal(2, versionControl.Version);
                // The versions of a setup are managed while it is closed.
                Assert.True(section.Section.CloseSetup(setup));

                section.Repository.SelectedSetups.Clear();
                section.Repository.SelectedSetups.Add(section.Repository.SetupsInRepository.Single(listed => listed.FilePath == file));
                section.Repository.ManageSetupVersionsCommand.Execute(null);
                Assert.Contains(Tuple.Create(1, 0), section.ListedVersions);
            }
        }

        [Fact]
        public void ASetupSentThroughTheEditorIsReportedByTheDevice()
        {
            IPAddress address = IPAddress.Parse("127.0.0.71");
            using (DeviceStandIn.Start(address))
            using (var section = new SetupSection())
            {
                section.Shell.EthernetService.AddDevice(address);
                Assert.True(Shell.PumpUntil(() => section.Shell.EthernetService.Devices.Any<EthernetDevice>(device => device.State == DeviceStateType.Idle), s_timeoutSeconds));
                var standIn = section.Shell.EthernetService.Devices.Single<EthernetDevice>();
                section.Shell.CommsManager.ActiveDevice = standIn;

                string file = section.CreateSetup(NewName());
                SetupSection.Write(file, written =>
                {
                    var math = written.SetupNodes.OfType<MathNode>().Single().Channels;
                    math.Add("Rpm", MathNode.MathChannelType).Function.Equation = "1000";
                    math.Add("Half", MathNode.MathChannelType).Function.Equation = "[Rpm] / 2";
                });
                var setup = (OuterSetupViewModel)section.Section.OpenSetup(file, true, false);
                Assert.True(Shell.PumpUntil(() => setup.CanSend, s_timeoutSeconds), setup.SendStatusMessage);
                Assert.False(setup.IsOnDevice);
                Guid before = standIn.SetupIdentifier;

                // The user closes the progress window once the send has ended (the send runs while the window's
                // dialog loop runs the dispatcher).
                SendProgressViewModel progress = null;
                bool? sendSucceeded = null;
                string summary = null;
                var clock = Stopwatch.StartNew();
                Action closeWhenSent = null;
                closeWhenSent = () =>
                {
                    var window = Application.Current.Windows.OfType<SendProgressWindow>().SingleOrDefault();
                    progress = (SendProgressViewModel)window?.DataContext ?? progress;
                    if (window != null && progress.SendCompleted)
                    {
                        sendSucceeded = progress.Success;
                        summary = progress.Summary;
                        window.Close();
                        return;
                    }
                    // A send that does not end in time is cancelled.
                    if (window != null && clock.Elapsed.TotalSeconds > s_timeoutSeconds)
                        window.Close();
                    Thread.Sleep(10);
                    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, closeWhenSent);
                };
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, closeWhenSent);
                setup.Send(new[] { string.Empty });

                Assert.True(sendSucceeded == true, summary);
                // The stand-in restarts into the setup sent and reports its identifier: the editor's setup is then the
                // one on the device.
                Assert.True(Shell.PumpUntil(() => standIn.SetupIdentifier != before && setup.IsOnDevice, s_timeoutSeconds), setup.SendStatusMessage);
                // The device offers the setup's channels to watch.
                Assert.True(Shell.PumpUntil(() => standIn.WatchService != null && standIn.WatchService.AvailableChannels.Keys.OrderBy(name => name, StringComparer.Ordinal).SequenceEqual(new[] { "Half", "Rpm" }), s_timeoutSeconds));
            }
        }

        [Fact]
        public void TheProgressWindowOfASendThatCanAlreadyBeCancelledOffersToCancelIt()
        {
            using (var progress = new SendProgressViewModel(new SendProgress(Guid.NewGuid()) { AllowCancel = true }))
            {
                Assert.True(progress.AllowCancel);
                Assert.True(progress.CancelCommand.CanExecute(null));
            }
        }
    }
}
