using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DordaVio.Calibration;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Nodes;
using DordaVio.Toolset.Setups.Sensors;

// A setup belongs to one thread (the shell's UI thread): the tests do not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DordaVio.Toolset.Setups.Tests
{
    /// <summary>A device module of the test device: a node of math channels and constants.</summary>
    public sealed class MathModule : DeviceModule
    {
        public static readonly Guid NodeType = new Guid("{6A0D3C55-2F1B-4C1E-9B7A-0E5D2C7F4A11}");

        public override SetupNode Create() => new Nodes.MathNode("Math", NodeType, 32, 32, SetupNodeVisibility.Editable, false);
    }

    /// <summary>A device module of the test device: a node of sensors.</summary>
    public sealed class SensorsModule : DeviceModule
    {
        public override SetupNode Create() => new SensorGroupNode();
    }

    /// <summary>
    /// A node of sensors of any registered kind, kept as the setups' own sensors node keeps them (that node also
    /// registers a library category with a WPF image, which cannot load here).
    /// </summary>
    public sealed class SensorGroupNode : PersistableSetupNode
    {
        private static readonly Guid s_nodeType = new Guid("{1B7E9D20-5C3A-4F8B-A6D4-3E2F1A0B9C22}");
        private static readonly SmartProperty<SensorList, SensorGroupNode> s_sensors =
            CreateProperty<SensorList, SensorGroupNode>(node => node.Sensors, new PersistedCollectionData<SensorGroupNode, SensorList, Sensor>());

        public SensorGroupNode()
        {
            s_sensors.SetValue(this, new SensorList());
        }

        public SensorList Sensors => s_sensors.GetValue(this);

        protected override string GetLocalizedName() => "Sensors";

        protected override Guid NodeType => s_nodeType;

        protected override void Deserialize(BinaryReader reader)
        {
            base.Deserialize(reader);
            s_sensors.Read(this, reader);
        }

        protected override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);
            s_sensors.Write(this, writer);
        }
    }

    /// <summary>The sensors of a <see cref="SensorGroupNode"/>, made by the registered sensor factories.</summary>
    public sealed class SensorList : TypedSetupElementCollection<Sensor, SensorGroupNode>
    {
        public Sensor Add(string name, Guid sensorType)
        {
            var sensor = SetupElementFactory<Sensor>.Create(sensorType);
            sensor.Name = name;
            AddItem(sensor);
            return sensor;
        }

        protected override Sensor CreateItem(Guid type) => SetupElementFactory<Sensor>.Create(type);

        protected override Guid GetPersistenceType(Sensor item) => SetupElementFactory<Sensor>.GetElementTypeIdentifier(item);
    }

    /// <summary>A device module of the test device: the node that compiles the math channels to the device's data sets.</summary>
    public sealed class MathProgramModule : DeviceModule
    {
        public override SetupNode Create() => new MathProgramNode();
    }

    /// <summary>
    /// Compiles each math channel of the setup into a data set "&lt;channel&gt;.pcode" holding its calculation as
    /// the device runs it (the pcode of its evaluation tree), as a device's program node does; it gives the setup
    /// the core functionalities of channels, math channels, events and buttons.
    /// </summary>
    public sealed class MathProgramNode : DataSetProvidingSetupNode
    {
        private static readonly Guid s_nodeType = new Guid("{9C4F2E61-7D8A-4B3C-8E1F-5A6B7C8D9E33}");
        private static readonly SmartProperty<CoreFunctionality, MathProgramNode> s_channels =
            CreateHiddenProperty<CoreFunctionality, MathProgramNode>(new SmartPropertyData<MathProgramNode, CoreFunctionality>());
        private static readonly SmartProperty<CoreFunctionality, MathProgramNode> s_mathChannels =
            CreateHiddenProperty<CoreFunctionality, MathProgramNode>(new SmartPropertyData<MathProgramNode, CoreFunctionality>());
        private static readonly SmartProperty<CoreFunctionality, MathProgramNode> s_events =
            CreateHiddenProperty<CoreFunctionality, MathProgramNode>(new SmartPropertyData<MathProgramNode, CoreFunctionality>());
        private static readonly SmartProperty<CoreFunctionality, MathProgramNode> s_buttons =
            CreateHiddenProperty<CoreFunctionality, MathProgramNode>(new SmartPropertyData<MathProgramNode, CoreFunctionality>());

        public MathProgramNode()
        {
            s_channels.SetValue(this, new CoreFunctionality(CoreFunctionality.Channels));
            s_mathChannels.SetValue(this, new CoreFunctionality(CoreFunctionality.MathChannels));
            s_events.SetValue(this, new CoreFunctionality(CoreFunctionality.Events));
            s_buttons.SetValue(this, new CoreFunctionality(CoreFunctionality.Buttons));
        }

        protected override string GetLocalizedName() => "Program";

        protected override Guid NodeType => s_nodeType;

        // Holds no settings of its own: only its version is saved, as for every node.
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
            foreach (var channel in Setup.SetupNodes.OfType<Nodes.MathNode>().SelectMany(node => node.Channels))
            {
                using (var record = new PcodeRecord(channel.Name, null, channel.GetEvaluationTree()))
                    rootStore.DataSets.Add(channel.Name + ".pcode", new MemoryStream(record.Code));
            }
            return true;
        }
    }

    /// <summary>A device module of a test device with a CAN bus: its CAN port, which receives and sends, CAN stream decoding and encoding (multiplexed too) and virtual analog voltage inputs decoded from it.</summary>
    public sealed class CanModule : DeviceModule
    {
        public const string PortName = "CAN1";

        public override SetupNode Create() => new CanNode();

        private sealed class CanNode : SetupNode
        {
            private static readonly SmartProperty<CanPorts.CanPort, CanNode> s_port =
                CreateHiddenProperty<CanPorts.CanPort, CanNode>(new SmartPropertyData<CanNode, CanPorts.CanPort>());
            private static readonly SmartProperty<CoreFunctionality, CanNode> s_decoding =
                CreateHiddenProperty<CoreFunctionality, CanNode>(new SmartPropertyData<CanNode, CoreFunctionality>());
            private static readonly SmartProperty<CoreFunctionality, CanNode> s_analogInputDecoding =
                CreateHiddenProperty<CoreFunctionality, CanNode>(new SmartPropertyData<CanNode, CoreFunctionality>());
            private static readonly SmartProperty<CoreFunctionality, CanNode> s_multiplexedDecoding =
                CreateHiddenProperty<CoreFunctionality, CanNode>(new SmartPropertyData<CanNode, CoreFunctionality>());
            private static readonly SmartProperty<CoreFunctionality, CanNode> s_encoding =
                CreateHiddenProperty<CoreFunctionality, CanNode>(new SmartPropertyData<CanNode, CoreFunctionality>());
            private static readonly SmartProperty<CoreFunctionality, CanNode> s_multiplexedEncoding =
                CreateHiddenProperty<CoreFunctionality, CanNode>(new SmartPropertyData<CanNode, CoreFunctionality>());

            public CanNode()
            {
                s_port.SetValue(this, new Port());
                s_decoding.SetValue(this, new CoreFunctionality(CoreFunctionality.CanStreamDecode));
                s_analogInputDecoding.SetValue(this, new CoreFunctionality(CoreFunctionality.VirtualAnalogVoltageInputDecodeOverCan));
                s_multiplexedDecoding.SetValue(this, new CoreFunctionality(CoreFunctionality.MultiplexedCanStreamDecode));
                s_encoding.SetValue(this, new CoreFunctionality(CoreFunctionality.CanStreamEncode));
                s_multiplexedEncoding.SetValue(this, new CoreFunctionality(CoreFunctionality.MultiplexedCanStreamEncode));
            }

            protected override string GetLocalizedName() => "CAN";

            protected override Guid NodeType => new Guid("{5D2A8C71-3E4B-4F9A-9C1D-7B6E5F4A3D22}");
        }

        private sealed class Port : CanPorts.CanPort
        {
            public Port()
                : base(PortName, new[] { 500000, 1000000 }, CanPorts.CanPortDataDirections.TransmitAndReceive, 16, CanPorts.CanPortTermination.Configurable, "CAN bus 1")
            {
            }
        }
    }

    /// <summary>
    /// The metadata of the test device, set up once for the test run as the Toolset does for a device's metadata
    /// (the context runs the startup methods of the setups assembly, which register its element types), and the
    /// description of the test device.
    /// </summary>
    public static class TestDevice
    {
        private static readonly object s_lock = new object();


        /// <summary>Makes sure the metadata context of the test device exists.</summary>
        public static void EnsureMetadata()
        {
            lock (s_lock)
            {
                if (MetadataContext.Current != null)
                    return;

                var root = Path.Combine(Path.GetTempPath(), "SetupsTests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(root, MetadataContext.PackageContentsSubdirectoryName));
                // The context is made as the metadata cache makes it in the Toolset's own application domain.
                var toolset = typeof(MetadataContext).Assembly;
                var parametersType = toolset.GetType("DordaVio.Toolset.Metadata.MetadataContextParameters", true);
                var parameters = Activator.CreateInstance(parametersType, true);
                void Set(string name, object value) => parametersType.GetProperty(name).SetValue(parameters, value);
                Set("Key", new MetadataKey("TestLogger", new Version(1, 0, 0, 0)));
                Set("PackageFolderRoot", root);
                Set("ChannelDatabase", new ChannelDatabase());
                Set("DiagnosticOptions", new DiagnosticOptions());
                Set("EntryAssembly", typeof(TestDevice).Assembly);
                Set("ShowProtectedContent", new Func<MemoryStream, bool>(code => true));
                Activator.CreateInstance(typeof(MetadataContext), BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { parameters }, null);

                // Set by a device's metadata.
                ChannelRequirement.MaximumAllowedRate = 1000;
                ChannelRequirement.MaximumAllowedSynchronousRate = 1000;
                Channel.NameValidationPattern = @"^[A-Za-z][A-Za-z0-9_ ]*$";
                Channel.NameValidationFailureMessage = "A channel name starts with a letter and holds letters, digits, spaces and underscores.";
                ButtonConfiguration.Register();
            }
        }

        /// <summary>The push button configuration of the test device, which a device's metadata registers.</summary>
        private sealed class ButtonConfiguration : Buttons.PushButtonConfiguration
        {
            public static void Register() => Register(new[] { new Operation("Press", "Pressed", 1, 1) }, 1, 10);
        }

        /// <summary>Makes the device description of the test device (a metadata gives it as XAML; WPF-free here).</summary>
        public static Device Create()
        {
            EnsureMetadata();
            var device = new Device { Name = "TestLogger", MetadataName = "TestLogger", MetadataVersion = 1 };
            device.Parameters = new DeviceParameters { DataSetContainingSetupGuid = "Setup.guid" };
            foreach (var rate in new[] { 1, 10, 100, 1000 })
                device.Parameters.SystemRates.Add(rate);
            device.Modules.Add(new MathModule());
            device.Modules.Add(new SensorsModule());
            device.Modules.Add(new MathProgramModule());
            return device;
        }

        private sealed class DiagnosticOptions : MarshalByRefObject, IDiagnosticOptions
        {
            public System.Runtime.Remoting.Lifetime.ILease GetLifetimeServiceAsILease() => null;

            public bool ShowDiagnosticResources => false;

            public bool ShowDebugChannels => false;

            public bool ShowTestCompilationButton => false;

            public event EventHandler ShowTestCompilationButtonChanged
            {
                add { }
                remove { }
            }

            public event EventHandler ShowDiagnosticResourcesChanged
            {
                add { }
                remove { }
            }

            public event EventHandler ShowDebugChannelsChanged
            {
                add { }
                remove { }
            }
        }
    }
}
