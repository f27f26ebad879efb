// The metadata of the device stand-in (stubs/Device, metafile "StandIn", version 1), as a device maker ships it for
// its device. It is not part of the product. Its .toolset package (made by stubs/StandInMetadata.Package, installed
// with the metadata installer, 014) holds this assembly and FirmwareComponents.xaml (the names of the firmware
// components by product number); the Toolset's metadata context loads the assembly from the package folder. It gives
// the description of the device that a setup is made for (StandInDevice.xml: a math node and the node that compiles
// a setup for the stand-in, with the core functionalities that its setups use), the device context registered for a
// connected stand-in, the channel rules of its setups, and the cloning of its settings (Cloning.cs).

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaVio;
using DordaVio.Toolset;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Nodes;

[assembly: DeviceDescriptionLocation("Stubs.StandInMetadata.StandInDevice.xml")]
// The metadata context runs this when it is made.
[assembly: RunMethodOnStartup(typeof(Stubs.StandInMetadata.Metadata), nameof(Stubs.StandInMetadata.Metadata.OnStartup))]

namespace Stubs.StandInMetadata
{
    /// <summary>
    /// What the maker knows of its device: its metadata key and name, its byte order and ports, and how its setups are
    /// compiled for the PC.
    /// </summary>
    public static class Metadata
    {
        public static readonly MetadataKey Key = new MetadataKey("StandIn", new Version(1, 0, 0, 0));

        public const string DeviceName = "StandIn";

        public const bool IsLittleEndian = false;

        /// <summary>The port the stand-in answers data set messages on.</summary>
        public const int OSPort = 50010;

        /// <summary>The port the stand-in offloads outings on.</summary>
        public const int OffloadPort = 50011;

        /// <summary>
        /// Registers the device context of a connected stand-in, and sets the channel rules of its setups.
        /// </summary>
        public static void OnStartup()
        {
            MetadataDeviceContextFactory.Register((parameters, device) => new DeviceContext());
            ChannelRequirement.MaximumAllowedRate = 100;
            ChannelRequirement.MaximumAllowedSynchronousRate = 100;
            Channel.NameValidationPattern = @"^[A-Za-z][A-Za-z0-9_ ]*$";
            Channel.NameValidationFailureMessage = "A channel name starts with a letter and holds letters, digits, spaces and underscores.";
        }

        /// <summary>
        /// Writes the PC private data sets of a stand-in setup from the setup: its information (identifier, name), its
        /// channels (each with an identifier the device logs it by, its data type, quantity and unit, watchable), what
        /// it logs (every channel: the stand-in logs all the channels of its setup, with one logger) and the setup
        /// itself, as its saved package, which an offload puts into the data file.
        /// </summary>
        public static void WritePCPrivate(IDataSetStore pcPrivate, Setup setup)
        {
            Guid setupIdentifier = setup.UniqueIdentifier;
            new SetupInformationDataSet(setupIdentifier, setup.Name, DateTime.UtcNow, string.Empty, 0, Key.MetafileName, setup.IsLittleEndian,
                Key.MetafileName, Key.AssemblyVersion, Key.MetafileName, false).CreateDataSet(pcPrivate);

            var channels = new ChannelInformationDataSet(setupIdentifier, ProtectionCode(setup.ProtectionCode), ProtectionCode(setup.SeriesProtectionCode));
            var setupChannels = setup.GetResolvedResources<Channel>().ToList();
            int id = 0;
            foreach (Channel channel in setupChannels)
            {
                channels.AddChannel(new ChannelInformation(channel.Name, ++id, channel.DataType, channel.Quantity,
                    channel.Quantity == Quantity.User ? channel.UserUnit : string.Empty, channel.IsDiagnostic, channel.IsProtected, string.Empty, Enumerable.Empty<string>())
                { IsAvailableForWatch = true });
            }
            channels.CreateDataSet(pcPrivate);

            // LoggedChannelsDataSet, as the logging node of a device's metadata writes it.
            var logged = new MemoryStream();
            var writer = new BinaryWriter(logged);
            writer.Write(1);
            writer.Write(setupIdentifier.ToByteArray());
            writer.Write(1);
            writer.Write((ushort)OffloadPort);
            writer.Write(string.Empty);
            writer.Write(setupChannels.Count);
            foreach (Channel channel in setupChannels)
            {
                writer.Write(channel.Name);
                writer.Write(true);
            }
            logged.Position = 0;
            pcPrivate.DataSets.Add("LoggedChannels", logged);

            pcPrivate.DataSets.Add(DataSetStoreOperations.SetupDataSetName, new MemoryStream(File.ReadAllBytes(setup.FileName)));
        }

        private static MemoryStream ProtectionCode(ICollection<byte> code) => SetupPackage.IsNullProtectionCode(code) ? null : new MemoryStream(code.ToArray());
    }

    /// <summary>
    /// A module of the stand-in: a node of math channels.
    /// </summary>
    public sealed class MathModule : DeviceModule
    {
        private static readonly Guid s_nodeType = new Guid("{3E1B7C40-9A2D-4F5E-8B61-2C7D9E0F1A35}");

        public override SetupNode Create() => new MathNode("Math", s_nodeType, 32, 32, SetupNodeVisibility.Editable, false);
    }

    /// <summary>
    /// A module of the stand-in: the node that compiles a setup for it.
    /// </summary>
    public sealed class SetupModule : DeviceModule
    {
        public override SetupNode Create() => new SetupDataSetsNode();
    }

    /// <summary>
    /// Compiles the setup's PC private data sets and, last sent, the data set naming the setup. The stand-in runs
    /// channels and math channels: the node gives its setups those core functionalities.
    /// </summary>
    public sealed class SetupDataSetsNode : DataSetProvidingSetupNode
    {
        private static readonly Guid s_nodeType = new Guid("{3E5B7A12-9C64-4D2F-8B1E-0A7C5D3F2E41}");
        private static readonly SmartProperty<CoreFunctionality, SetupDataSetsNode> s_channels =
            CreateHiddenProperty<CoreFunctionality, SetupDataSetsNode>(new SmartPropertyData<SetupDataSetsNode, CoreFunctionality>());
        private static readonly SmartProperty<CoreFunctionality, SetupDataSetsNode> s_mathChannels =
            CreateHiddenProperty<CoreFunctionality, SetupDataSetsNode>(new SmartPropertyData<SetupDataSetsNode, CoreFunctionality>());

        public SetupDataSetsNode()
        {
            s_channels.SetValue(this, new CoreFunctionality(CoreFunctionality.Channels));
            s_mathChannels.SetValue(this, new CoreFunctionality(CoreFunctionality.MathChannels));
        }

        protected override string GetLocalizedName() => "Stand-in";

        protected override Guid NodeType => s_nodeType;

        // Holds no settings of its own: only its version is saved.
        protected override void Deserialize(BinaryReader reader)
        {
            reader.ReadInt32();
            base.Deserialize(reader);
        }

        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(1);
            base.Serialize(writer);
        }

        protected override bool PopulateDataSets(IDataSetStore rootStore)
        {
            Metadata.WritePCPrivate(rootStore.Stores[DataSetStoreOperations.PCPrivateStoreName], Setup);
            rootStore.DataSets.Add(Setup.DeviceParameters.DataSetContainingSetupGuid, new MemoryStream(Setup.UniqueIdentifier.ToByteArray()));
            return true;
        }
    }

    /// <summary>
    /// The metadata's context for a connected stand-in: it needs nothing of the PC private data set, and offloads no
    /// blobs besides the logged data.
    /// </summary>
    internal sealed class DeviceContext : MetadataDeviceContext
    {
        public override bool ConfigurePCPrivateStore(Stream pcPrivateStream) => true;
    }
}
