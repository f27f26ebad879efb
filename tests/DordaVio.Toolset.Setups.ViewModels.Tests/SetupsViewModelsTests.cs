using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DordaVio.Dbc;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.Tests;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense;
using DordaVio.Toolset.Setups.ViewModels.Nodes;
using DordaVio.Toolset.Setups.ViewModels.Streams;
using DordaVio.Toolset.Setups.ViewModels.Streams.Units;
using QWhale.Editor.Wpf;
using QWhale.Syntax;
using Xunit;
using MathNode = DordaVio.Toolset.Setups.Nodes.MathNode;

namespace DordaVio.Toolset.Setups.ViewModels.Tests
{
    /// <summary>
    /// The jobs of the setup editor's view models, on setups of the test device. The root view models build WPF
    /// collection views (which do not load here) as they are made: where a job runs through one, the test does what
    /// it does with the project's other classes.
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
            return new SetupPackage(NewFileName(".toolset"), TestDevice.Create());
        }

        // The equation editor as EquationControl wires it: the parser reads the editor's text source.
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
        public void ShellNavigationFindsTheRootViewModelOfEachElementFamily()
        {
            // What the shell's NavigationService reads from the metadata context: the root view model registered for
            // an element's type, made with the navigator and the element.
            TestDevice.EnsureMetadata();
            var registrations = MetadataContext.Current.GetAssemblyAttributes(typeof(RegisterRootViewModelAttribute))
                .Select(info => (RegisterRootViewModelAttribute)info.Attribute)
                .ToDictionary(registration => registration.ModelType, registration => registration.RootViewModelType);

            // By name: the root view models' own types hold WPF fields, which do not load here.
            Assert.Equal(nameof(MathNodeRootViewModel), registrations[typeof(MathNode)].Name);
            Assert.Equal(nameof(StreamsRootViewModel), registrations[typeof(StreamsNode)].Name);
            Assert.Equal(10, registrations.Count);
            // The shell's navigator is both an ISetupNavigator and an INavigationService.
            var navigators = new[] { typeof(ISetupNavigator), typeof(INavigationService) };
            Assert.All(registrations, registration => Assert.Contains(registration.Value.GetConstructors(),
                constructor => constructor.GetParameters().Select(parameter => parameter.ParameterType).Last() == typeof(SetupElement)
                    && navigators.Contains(constructor.GetParameters().First().ParameterType)));
        }

        [Fact]
        public void EquationEditorOffersTheSetupsChannelsWhenABracketIsTypedAfterAnOperator()
        {
            using (var package = NewSetup())
            {
                var channels = package.Setup.SetupNodes.OfType<MathNode>().Single().Channels;
                channels.Add("Speed", MathNode.MathChannelType);
                channels.Add("Rpm", MathNode.MathChannelType);

                var offered = Complete(package.Setup, "[Speed] + [", '[');

                Assert.Contains("Speed]", offered.Select(member => member.Name));
                Assert.Contains("Rpm]", offered.Select(member => member.Name));
                // An operator typed opens no list.
                Assert.Null(Complete(package.Setup, "[Speed] +", '+'));
            }
        }

        [Fact]
        public void EquationEditorReportsAChannelTheSetupLacksAndShowsEveryOperatorAsOne()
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
                    var styles = source.Styles[0].Select(style => style < 0 ? null : parser.Scheme.Styles[style].Name).ToList();
                    Assert.Equal("operators", styles[8]);
                    Assert.Equal("punctuation", styles[16]);
                }
            }
        }

        [Fact]
        public void DbcImportCreatesTheStreamOfTheSignalsChosenWithTheirUnitMappings()
        {
            var dbcFile = NewFileName(".dbc");
            File.WriteAllText(dbcFile,
@"VERSION """"

NS_ :

BS_:

BU_: Engine Dash

BO_ 256 EngineData: 8 Engine
 SG_ EngineSpeed : 0|16@1+ (0.25,0) [0|16383.75] ""rpm"" Dash
 SG_ TurboSpeed : 16|16@1+ (0.1,0) [0|6553.5] ""krpm"" Dash
 SG_ Spare : 32|8@1+ (1,0) [0|255] """" Dash
");
            // What the DBC import view model does (its signal lists are WPF collection views): parse, one view model
            // per transmitter, the user's choices, then the stream made of the signals chosen. (Its Finish adds the
            // stream to the streams node; under Mono the channels the stream then makes cannot load 020's channel
            // display information, whose colour is WPF.)
            var file = DbcParser.Parse(dbcFile, null);
            var engine = new DbcNodeViewModel(file, "Engine", IOStreamDirection.Decode, new UnitManager());
            var signals = engine.Messages.Single().Signals.ToDictionary(signal => signal.Signal.Name);
            // "krpm" is no unit the units database knows: the user maps it to thousands of rpm.
            Assert.Equal(UnitMappingType.Standard, signals["EngineSpeed"].UnitMappingType);
            Assert.Equal(UnitMappingType.None, signals["TurboSpeed"].UnitMappingType);
            signals["TurboSpeed"].UnitMapping.Quantity = Quantity.AngularVelocity;
            signals["TurboSpeed"].UnitMapping.Unit = Unit.RevolutionPerMinute;
            signals["TurboSpeed"].UnitMapping.Gain = 1000;
            signals["TurboSpeed"].ApplyUnitMapping();
            signals["Spare"].IsEnabled = false;
            Assert.Null(engine.IsEnabled);
            foreach (var signal in signals.Values)
                signal.ApplyUnitMappingToSignal();
            var stream = CanStreamDbcConverter.FromDbc(file, "Engine", "From the test", new CanStreamDbcConverterSettings(IOStreamDirection.Decode, false));

            var contents = ((CanPacket)stream.Packets.Single()).Contents.OfType<DecodeChannelContent>().ToDictionary(content => content.Name);
            Assert.Equal(new[] { "EngineSpeed", "TurboSpeed" }, contents.Keys.OrderBy(name => name));
            Assert.Equal(Quantity.AngularVelocity, contents["TurboSpeed"].Quantity);
            Assert.Equal(100, contents["TurboSpeed"].Gain, 6);
        }
    }
}
