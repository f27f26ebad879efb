namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using System.IO;
    using DordaVio.Toolset.Setups.Buttons;
    using DordaVio.Toolset.Setups.Comparison;

    /// <summary>
    /// Represents a setup tree node where the user may configure alarms.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class AlarmsNode : PersistableSetupNode
    {
        /// <summary>
        /// Stores the AlarmsNode type.
        /// </summary>
        private static readonly Guid s_nodeType = new Guid("{8B8DB001-695E-4e79-889F-4C229C06FBB1}");

        /// <summary>
        /// The current version.
        /// </summary>
        private const int s_currentVersion = 3;

        /// <summary>
        /// SmartProperty for the Alarms collection.
        /// </summary>
        private static readonly SmartProperty<AlarmCollection, AlarmsNode> s_alarms = CreateProperty(
            (AlarmsNode node) => node.Alarms,
            new PersistedCollectionData<AlarmsNode, AlarmCollection, Alarm>());

        /// <summary>
        /// SmartProperty for the Alarms settings.
        /// </summary>
        private static readonly SmartProperty<AlarmsSettings, AlarmsNode> s_settings = CreateProperty(
            (AlarmsNode node) => node.Settings,
            new SetupElementData<AlarmsNode, AlarmsSettings>());

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmsNode" /> class.
        /// </summary>
        internal AlarmsNode()
        {
            // Visibility starts as Available, which is what IsEditable checks.
            Visibility = SetupNodeVisibility.Editable;

            // Initialize all collections
            s_alarms.SetValue(this, new AlarmCollection());
            // Both values must exist before Deserialize or any property read, since the getters
            // return them directly.
            s_settings.SetValue(this, new AlarmsSettings());
        }

        #region SetupElement Overrides

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The <see cref="BinaryReader" />.</param>
        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Format history: version 1 holds only the alarms, version 2 adds the old-style
            // acknowledge fields, version 3 stores a full settings element.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            #region Collections
            // Alarms come right after the base data in every version.
            s_alarms.Read(this, reader);
            #endregion

            if (version >= 2)
            {
                if (version >= 3)
                {
                    // From version 3 the settings are a self-versioned element.
                    s_settings.Read(this, reader);
                }
                else
                {
                    // Version 2 streams stored the acknowledge key and operation inline without
                    // their own version header, so they are read through Upgrade.
                    Settings.Upgrade(reader);
                }
            }
        }

        /// <summary>
        /// Serializes the current element.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter" />.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="writer" /> is null.</exception>
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Always writes the current version, so saved data is always in the version 3 layout.
            writer.Write(s_currentVersion);
            base.Serialize(writer);

            #region Collections
            s_alarms.Write(this, writer);
            #endregion

            // Must stay after the alarms to match the read order.
            s_settings.Write(this, writer);
        }

        #endregion
        /// <summary>
        /// Gets the Alarms.
        /// </summary>
        /// <value>The alarms.</value>
        public AlarmCollection Alarms
        {
            get { return s_alarms.GetValue(this); }
        }
        /// <summary>
        /// Gets the setting for acknowledge.
        /// </summary>
        /// <value>The setting.</value>
        [Obsolete("Property moved to Settings", true)]
        public PushButtonKey Acknowledge
        {
            // Kept only so old code gets a compile error pointing to Settings; it forwards to the
            // same value.
            get { return Settings.Acknowledge; }
            set { Settings.Acknowledge = value; }
        }

        /// <summary>
        /// Gets the setting for acknowledge operation.
        /// </summary>
        /// <value>The setting.</value>
        [Obsolete("Property moved to Settings", true)]
        public string AcknowledgeOperation
        {
            get { return Settings.AcknowledgeOperation; }
            set { Settings.AcknowledgeOperation = value; }
        }

        /// <summary>
        /// Gets the Settings.
        /// </summary>
        /// <value>Alarms Settings</value>
        public AlarmsSettings Settings
        {
            get { return s_settings.GetValue(this); }
        }

        /// <summary>
        /// Gets the node type.
        /// </summary>
        /// <returns>Alarms node type.</returns>
        internal static Guid GetNodeType()
        {
            return s_nodeType;
        }

        /// <summary>
        /// Gets the node type.
        /// </summary>
        /// <value>Alarms node type.</value>
        protected override Guid NodeType
        {
            get
            {
                return s_nodeType;
            }
        }

        /// <summary>
        /// Returns the name of this node.
        /// </summary>
        /// <returns>The name of this node.</returns>
        protected override string GetLocalizedName()
        {
            return AlarmsResources.AlarmsNodeName;
        }

        /// <summary>
        /// Gets whether the node is editable.
        /// </summary>
        /// <value>True if the node visibility is available, false otherwise.</value>
        public bool IsEditable
        {
            // Only an Available node is editable; any other visibility makes it read-only.
            get { return Visibility == SetupNodeVisibility.Editable; }
        }

        /// <summary>
        /// Gets whether the evaluation rate is configurable.
        /// </summary>
        /// <value>True if evaluation rate can be configured, false otherwise.</value>
        public static bool IsEvaluationRateConfigurable
        {
            get { return AlarmsConfiguration.IsEvaluationRateConfigurable; }
        }

        /// <summary>
        /// Returns the renderer.
        /// </summary>
        /// <returns>The renderer.</returns>
        protected override Renderer GenerateRenderer()
        {
            // The renderer receives a report hash of this node's current state.
            return new AlarmsNodeRenderer(
                this,
                this.GenerateReportHash());
        }
    }
}
