/*
 * Describes one LED cluster resource: its name, category, LED count, two control templates and a
 * map from PC colours to device colours. The constructor validates every argument. It then sets
 * two hidden requirements, one keyed by the cluster's name and one on the LEDs core functionality.
 * Renaming refreshes the name key. Persistence writes a version number ahead of the base data and
 * refuses streams carrying a newer version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Leds {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class LedCluster : Resource {
        private static readonly SmartProperty<LedClusterRequirement, LedCluster> s_creationRequirement = CreateHiddenProperty<LedClusterRequirement, LedCluster>(new SmartPropertyData<LedCluster, LedClusterRequirement>());
        private static readonly SmartProperty<CoreFunctionalityRequirement, LedCluster> s_functionalityRequirement = CreateHiddenProperty<CoreFunctionalityRequirement, LedCluster>(new SmartPropertyData<LedCluster, CoreFunctionalityRequirement>());

        /// <summary>
        /// Written first by Serialize and checked first by Deserialize.
        /// </summary>
        private const int s_currentVersion = 1;

        public LedCluster(string name, Guid category, int count, ControlTemplate template, ControlTemplate compactTemplate, IReadOnlyDictionary<Color, Color> supportedColors)
            : base(name) {
            if (string.IsNullOrEmpty(name)) {
                // Empty names are rejected as well as null ones.
                throw new ArgumentNullException("name");
            }
            if (count <= 0) {
                throw new ArgumentOutOfRangeException("count", "Count must be positive");
            }
            if (template == null) {
                throw new ArgumentNullException("template");
            }
            if (compactTemplate == null) {
                throw new ArgumentNullException("compactTemplate");
            }
            // An empty colour map also fails, reported as ArgumentNullException.
            if (supportedColors == null || !supportedColors.Any()) {
                throw new ArgumentNullException("supportedColors");
            }
            var creationRequirement = new LedClusterRequirement(KeyValidation.None, FixedRequirements.None) { Key = new LedClusterKey(name) };
            s_creationRequirement.SetValue(this, creationRequirement);
            s_functionalityRequirement.SetValue(this, new CoreFunctionalityRequirement { Key = new CoreFunctionalityKey(CoreFunctionality.Leds) });
            Category = category;
            Count = count;
            Template = template;
            CompactTemplate = compactTemplate;
            m_supportedColors = supportedColors;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            var revision = reader.ReadInt32();
            // A stream stamped 2 is rejected; 1 or lower is passed on to the base reader.
            if (revision > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        public Guid Category { get; private set; }

        public override string TypeName {
            get { return LedsResources.LedClusterTypeName; }
        }

        protected override Type ResourceKeyType {
            get { return typeof(LedClusterKey); }
        }

        protected sealed override ResourceKey CreateResourceKey() {
            return new LedClusterKey(Name);
        }

        public int Count { get; private set; }

        public ControlTemplate Template { get; private set; }

        public ControlTemplate CompactTemplate { get; private set; }

        private readonly IReadOnlyDictionary<Color, Color> m_supportedColors;

        public IEnumerable<Color> SupportedColors {
            // Only the map's keys, the PC-side colours, are exposed; the device colours stay
            // internal.
            get { return m_supportedColors.Keys; }
        }

        protected override void OnNameChanged(EventArgs e) {
            base.OnNameChanged(e);
            // Keeps the creation requirement's key in step with the new name.
            UpdateCreationRequirement();
        }

                /// <summary>
                /// A colour that is not a key throws; otherwise the paired device colour is
                /// returned, e.g. a map {Red→Amber} turns Red into Amber.
                /// </summary>
                public virtual Color MapPCColorToDeviceColor(Color color) {
            if (!SupportedColors.Contains(color)) {
                throw new ArgumentException("Color is not supported by this LED cluster", "color");
            }
            return m_supportedColors[color];
        }

        private void UpdateCreationRequirement() {
            LedClusterRequirement creationRequirement = s_creationRequirement.GetValue(this);
            if (creationRequirement != null) {
                string newName = Name;
                // An empty or null name leaves the requirement without a key rather than building
                // a key from it.
                creationRequirement.Key = string.IsNullOrEmpty(newName) ? null : new LedClusterKey(newName);
            }
        }
    }
}
