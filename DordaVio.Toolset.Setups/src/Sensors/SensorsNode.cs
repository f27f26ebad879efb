namespace DordaVio.Toolset.Setups.Sensors {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq.Expressions;
    using DordaVio.Toolset.Libraries;
    using DordaVio.Toolset.Setups.Comparison;
    using System.Linq;

    /// <summary>A node for working with sensors.</summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class SensorsNode : PersistableSetupNode {
        const int s_currentPersistenceVersion = 1;
        static readonly SmartProperty<SensorsCollection, SensorsNode> s_sensors;
        static Guid s_groupLibraryCategory;
        readonly string m_nodeName;
        readonly Guid m_nodeType;

        /// <summary>
        ///   Initializes the <see cref = "SensorsNode" /> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static SensorsNode() {
            ParameterExpression node = Expression.Parameter(typeof(SensorsNode), "node");
            s_sensors = CreateProperty<SensorsCollection, SensorsNode>(Expression.Lambda<Func<SensorsNode, SensorsCollection>>(
                Expression.Property(node, typeof(SensorsNode).GetMethod("get_Sensors")), node), new PersistedCollectionData<SensorsNode, SensorsCollection, Sensor>());

            // This identifier is stored with library entries, so changing it would orphan existing
            // sensor groups.
            s_groupLibraryCategory = new Guid("A138FF1B-8EDC-4021-8144-E961ACCE1873");
            // Registered once per type from the static constructor, before any instance exists.
            LibraryCategories.RegisterCategory(GroupLibraryCategory,
                SensorResources.SensorGroupLibraryCategory,
                MetadataSpecificApp.LoadImage(typeof(SensorsNode).Assembly, "Sensors/Images/SensorGroup.png"));
        }

        /// <summary>Initializes a new instance of the <see cref="SensorsNode" /> class.</summary>
        /// <param name="name">The name of the node.</param>
        /// <param name="nodeType">The type of the node.</param>
        /// <param name="visibility">The visibility.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="name" /> is <see langword="null" /> or empty or thrown
        ///   when <paramref name="nodeType" /> is <see cref="Guid.Empty" />.</exception>
        [Obsolete("New code should use the constructor that allows the isFavorite flag to be passed.", true)]
        public SensorsNode(string name, Guid nodeType, SetupNodeVisibility visibility)
            : this(name, nodeType, visibility, false) {
        }

        /// <summary>Initializes a new instance of the <see cref="SensorsNode" /> class.</summary>
        /// <param name="name">The name of the node.</param>
        /// <param name="nodeType">The type of the node.</param>
        /// <param name="visibility">The visibility.</param>
        /// <param name="isFavorite">Whether this node has been favorited.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="name" /> is <see langword="null" /> or empty or thrown
        ///   when <paramref name="nodeType" /> is <see cref="Guid.Empty" />.</exception>
        public SensorsNode(string name, Guid nodeType, SetupNodeVisibility visibility, bool isFavorite) {
            if(string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException("name");
            }
            if(nodeType == Guid.Empty) {
                throw new ArgumentNullException("nodeType");
            }
            m_nodeName = name;
            m_nodeType = nodeType;
            Visibility = visibility;
            // The collection is assigned before Lock is called below, so the node owns an empty
            // collection even when locked.
            s_sensors.SetValue(this, new SensorsCollection());
            // Each case falls through to Visible so that IsFavorite is always applied. ReadOnly
            // and Required lock the node, while Hidden only disables it.
            switch(Visibility) {
                case SetupNodeVisibility.ReadOnly:
                    Lock();
                    goto case SetupNodeVisibility.Editable;
                case SetupNodeVisibility.Hidden:
                    IsEnabled = false;
                    goto case SetupNodeVisibility.Editable;
                case SetupNodeVisibility.Locked:
                    Lock();
                    goto case SetupNodeVisibility.Editable;
                case SetupNodeVisibility.Editable:
                    IsFavorite = isFavorite;
                    break;
                default:
                    // Any value outside the four handled members is rejected.
                    throw new UnexpectedEnumValueException("Visibility", (int)Visibility, typeof(SetupNodeVisibility));
            }
        }

        /// <summary>Reads the object from the specified reader.</summary>
        /// <param name="reader">The reader.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="reader" /> is <see langword="null" />.</exception>
        /// <exception cref="IOException">Thrown when the version being read is higher then the current version.</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            int version = reader.ReadInt32();
            // The version must be read before base data because Serialize writes it first; newer
            // streams are refused.
            if(version > s_currentPersistenceVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);
            // Sensors come after base node data; this order must match Serialize.
            s_sensors.Read(this, reader);
        }

        /// <summary>Writes the object to the specified writer.</summary>
        /// <param name="writer">The writer.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="writer" /> is <see langword="null" />.</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            // Write order is version, then base data, then sensors; Deserialize reads them in the
            // same order.
            writer.Write(s_currentPersistenceVersion);
            base.Serialize(writer);
            s_sensors.Write(this, writer);
        }

        /// <summary>Gets the sensors.</summary>
        /// <value>The sensors.</value>
        public SensorsCollection Sensors { get { return s_sensors.GetValue(this); } }

        /// <summary>Gets the name of the type of the node.</summary>
        /// <returns>The name of the type of the node.</returns>
        protected override string GetLocalizedName() {
            return m_nodeName;
        }

        /// <summary>Gets the type of the node.</summary>
        /// <value>The type of the node.</value>
        protected override Guid NodeType { get { return m_nodeType; } }

        /// <summary>Called when the node has been initialized.</summary>
        protected override void OnInitialized() {
            base.OnInitialized();
            // Re-applied after initialization, since base initialization or deserialization may
            // change IsEnabled. Only Hidden nodes end up disabled.
            IsEnabled = (Visibility != SetupNodeVisibility.Hidden);
        }

        /// <summary>
        /// Gets the category assigned to sensor groups for library purposes.
        /// </summary>
        /// <value>The category assigned to sensor groups for library purposes.</value>
        public static Guid GroupLibraryCategory { get { return s_groupLibraryCategory; } }

        /// <summary>
        /// Generate a new <see cref="Renderer"/> for this node.
        /// </summary>
        /// <returns>A renderer for this node.</returns>
        protected override Renderer GenerateRenderer() {
            return new SensorsNodeRenderer(this, GenerateReportHash());
        }
    }
}
