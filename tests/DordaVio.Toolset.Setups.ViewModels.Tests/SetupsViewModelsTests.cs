using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.Alarms;
using DordaVio.Toolset.Setups.Leds;
using DordaVio.Toolset.Setups.LookupTables;
using DordaVio.Toolset.Setups.Nodes;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.Tests;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion;
using DordaVio.Toolset.Setups.ViewModels.Nodes;
using DordaVio.Toolset.Setups.ViewModels.Streams;
using QWhale.Editor.Wpf;
using QWhale.Syntax;
using Xunit;
using MathNode = DordaVio.Toolset.Setups.Nodes.MathNode;

namespace DordaVio.Toolset.Setups.ViewModels.Tests
{
    /// <summary>
    /// The jobs of the setup editor's view models, on setups of the test device (with a streams node added). The
    /// views are WPF and do not run here: the tests go through the view models the views bind to.
    /// </summary>
    public sealed class SetupsViewModelsTests : IDisposable
    {
        private readonly List<string> m_files = new List<string>();

        private string NewFileName(string extension)
        {
            var fileName = Path.Combine(Path.GetTempPath(), "SetupsViewModels-" + Guid.NewGuid().ToString("N") + extension);
            m_files.Add(fileName);
            return fileName;
        }

        public void Dispose()
        {
            foreach (var file in m_files.Where(File.Exists))
                File.Delete(file);
        }

        private SetupPackage NewSetup()
        {
            // The application of the metadata's domain, as the shell makes it there.
            if (MetadataSpecificApp.Current == null)
                new MetadataSpecificApp(IntPtr.Zero, null, null);
            var device = TestDevice.Create();
            device.Modules.Add(new StreamsModule());
            device.Modules.Add(new DebugChannelsModule());
            return new SetupPackage(NewFileName(".toolset"), device);
        }

        /// <summary>The shell's navigator, as far as the root view models use it.</summary>
        private sealed class Navigator : ISetupNavigator
        {
            public void NavigateTo(SetupElement setupElement)
            {
            }

            public void ShowViewModel(object subViewModel, object state, string labelForHistoryEntry)
            {
            }
        }

        // The equation editor as EquationControl wires it: the parser lexes the editor's text source, and a
        // character typed at the end asks the parser for completion.
        private static IListMembers Complete(Setup setup, string text, char typed)
        {
            using (var parser = new EquationParser { Setup = setup })
            using (var source = new TextSource { Lexer = parser })
            {
                source.Text = text;
                source.FormatText();
                var args = new CodeCompletionArgs { CompletionType = CodeCompletionType.Context, KeyChar = typed };
                parser.CodeCompletion(text, source.Styles[0], new Point(text.Length, 0), args);
                return args.NeedShow ? args.Provider : null;
            }
        }

        [Fact]
        public void ShellNavigationReachesTheRootViewModelOfEachElementFamily()
        {
            using (var package = NewSetup())
            {
                // What the shell's NavigationService reads from the metadata context, keyed by model type.
                var registrations = MetadataContext.Current.GetAssemblyAttributes(typeof(RegisterRootViewModelAttribute))
                    .Select(info => (RegisterRootViewModelAttribute)info.Attribute)
                    .ToDictionary(registration => registration.ModelType);
                Assert.Equal(
                    new[] { typeof(RootFolder), typeof(MathNode), typeof(SensorsNode), typeof(StreamsNode), typeof(LedConfigurationNode), typeof(LookupTablesNode),
                        typeof(AlarmsNode), typeof(ChannelRatesNode), typeof(DebugChannelsNode), typeof(SetupLockingNode) }.OrderBy(type => type.FullName),
                    registrations.Keys.OrderBy(type => type.FullName));

                // Selecting a node makes the root view model registered for its type, which shows itself under the node's name.
                foreach (var node in package.Setup.SetupNodes.Where(node => node is MathNode || node is StreamsNode))
                {
                    var rootViewModel = registrations[node.GetType()].CreateInstance(new Navigator(), node);
                    using (rootViewModel as IDisposable)
                    {
                        rootViewModel.GetViewModelForSubElement(node, out var viewModel, out var label);
                        Assert.Same(rootViewModel, viewModel);
                        Assert.Equal(node.Name, label);
                    }
                }
            }
        }

        [Fact]
        public void ChannelsRootViewModelListsTheChannelsAndAddsOne()
        {
            using (var package = NewSetup())
            {
                var node = package.Setup.SetupNodes.OfType<MathNode>().Single();
                node.Channels.Add("Speed", MathNode.MathChannelType);

                using (var channels = new MathNodeRootViewModel(new Navigator(), node))
                {
                    Assert.Equal(new[] { "Speed" }, channels.MathChannels.Items.Select(item => item.Channel.Name));

                    channels.AddMathChannelCommand.Execute(null);

                    var added = node.Channels.Single(channel => channel.Name != "Speed");
                    Assert.Contains(package.Setup.GetResolvableResourceKeys<Channels.ChannelKey>(), key => key.Name == added.Name);
                    Assert.Contains(channels.MathChannels.Items, item => item.Channel == added);
                }
            }
        }

        [Fact]
        public void DbcImportCreatesTheStreamOfTheSignalsChosen()
        {
            var dbcFile = NewFileName(".dbc");
            File.WriteAllText(dbcFile,
@"VERSION """"

NS_ :

BS_:

BU_: Engine Dash

BO_ 256 EngineData: 8 Engine
 SG_ EngineSpeed : 0|16@1+ (0.25,0) [0|16383.75] ""rpm"" Dash
 SG_ Spare : 16|8@1+ (1,0) [0|255] """" Dash
");
            using (var package = NewSetup())
            using (var streams = new StreamsRootViewModel(new Navigator(), package.Setup.SetupNodes.OfType<StreamsNode>().Single()))
            {
                // What the import command does (a new setup's streams node is Locked, which leaves the command disabled).
                streams.DbcImportWizardVisible = true;
                var import = streams.ImportDbcViewModel;
                import.FileName = dbcFile;
                import.Direction = IOStreamDirection.Decode;
                import.Parse();
                Assert.Empty(import.ParseErrors);
                import.Signals.Single(signal => signal.Signal.Name == "Spare").IsEnabled = false;
                import.GenerateStream();
                import.Finish();

                var stream = (CanStream)streams.Node.Streams.Single();
                Assert.Equal(Path.GetFileNameWithoutExtension(dbcFile), stream.Name);
                var contents = ((CanPacket)stream.Packets.Single()).Contents.OfType<DecodeChannelContent>();
                Assert.Equal(new[] { "EngineSpeed" }, contents.Select(content => content.Name));
                Assert.Contains(package.Setup.GetResolvableResourceKeys<Channels.ChannelKey>(), key => key.Name == "EngineSpeed");
                Assert.False(streams.DbcImportWizardVisible);
            }
        }

        [Fact]
        public void CanPacketPageClosedBeforeItsQueuedRebuildRuns()
        {
            // On a thread of its own, so that its dispatcher holds no work queued by other tests.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var package = NewSetup())
                    {
                        var stream = new CanStream(IOStreamDirection.Decode);
                        stream.Packets.Add("EngineData");
                        var node = package.Setup.SetupNodes.OfType<StreamsNode>().Single();
                        node.Streams.Add(stream);

                        // The packet's view model queues the rebuild of its rows; the page closes before the dispatcher runs it.
                        new StreamsRootViewModel(new Navigator(), node).Dispose();
                        var frame = new DispatcherFrame();
                        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                        Dispatcher.PushFrame(frame);
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.Start();
            thread.Join();
            Assert.Null(error);
        }

        [Fact]
        public void EquationEditorOffersTheSetupsChannelsAfterAnOperator()
        {
            using (var package = NewSetup())
            {
                var channels = package.Setup.SetupNodes.OfType<MathNode>().Single().Channels;
                channels.Add("a", MathNode.MathChannelType);
                channels.Add("Rpm", MathNode.MathChannelType);

                // After "a + " the user opens a channel reference.
                var offered = Complete(package.Setup, "a + [", '[');

                Assert.Contains("a", offered.Select(member => member.DisplayText));
                Assert.Contains("Rpm", offered.Select(member => member.DisplayText));
                // An operator typed opens no list.
                Assert.Null(Complete(package.Setup, "a +", '+'));
            }
        }

        [Fact]
        public void EquationEditorReportsAChannelTheSetupLacks()
        {
            using (var package = NewSetup())
            {
                package.Setup.SetupNodes.OfType<MathNode>().Single().Channels.Add("Speed", MathNode.MathChannelType);
                using (var parser = new EquationParser { Setup = package.Setup })
                using (var source = new TextSource { Lexer = parser })
                {
                    source.Text = "[Speed] || lut(t, [Nope])";
                    source.FormatText();

                    var errors = new List<ISyntaxError>();
                    parser.GetSyntaxErrors(errors);
                    Assert.Equal(new[] { "The channel 'Nope' is not defined." }, errors.Select(error => error.Description));
                }
            }
        }

        [Fact]
        public void EquationEditorTakesAHexadecimalLiteral()
        {
            using (var package = NewSetup())
            using (var parser = new EquationParser { Setup = package.Setup })
            using (var source = new TextSource { Lexer = parser })
            {
                // A hexadecimal literal is one number, not "0" and an unknown name "x1F".
                source.Text = "0x1F + 2";
                source.FormatText();

                var errors = new List<ISyntaxError>();
                parser.GetSyntaxErrors(errors);
                Assert.Empty(errors.Select(error => error.Description));
            }
        }

        [Fact]
        public void EquationEditorHelpInAParameterWithoutADescriptionIsTheFunctionsOwn()
        {
            var member = new EquationListMember
            {
                Description = "lut(name, x). A lookup table's value",
                Parameters = new ParameterMembers { new ParameterMember { Name = "name", Text = "name" } },
                CurrentParamIndex = 0,
            };

            Assert.Equal("lut(name, x). A lookup table's value", member.Description);
        }

        [Fact]
        public void DebugChannelsEditorSortsItsChannelsAndPreselectsTheOneOpened()
        {
            using (var package = NewSetup())
            {
                var node = package.Setup.SetupNodes.OfType<DebugChannelsNode>().Single();
                node.Channels.Add("Ch10", "V", DataType.U8, 10);
                node.Channels.Add("Ch2", "V", DataType.U8, 10);
                // Opened on "Ch2": the list shows the channels in natural order, with it current.
                var opened = node.Channels.Single(channel => channel.Name == "Ch2");

                using (var debug = new DebugChannelsRootViewModel(new Navigator(), opened))
                {
                    var view = debug.DebugChannels.ItemsView;
                    Assert.Equal(new[] { "Ch2", "Ch10" }, view.Cast<DebugChannelViewModel>().Select(item => item.Channel.Name));
                    Assert.Same(opened, ((DebugChannelViewModel)view.CurrentItem).Channel);
                }
            }
        }
    }
}
