namespace DordaVio.Toolset.Setups.Functions {
    using System;
    using System.Diagnostics;
    using System.IO;
    using Properties;

    /// <summary>
    /// Represents an entry in a lookup table, with the coordinates along the X axis and a value along the Y axis.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [DebuggerDisplay("{Site}: {OutputValue}")]
    public sealed class UnidimensionalLookupTableEntry : SetupElement {
        /// <summary>
        /// Format version written ahead of the entry fields; a stream with a higher version is
        /// rejected on load.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        // Output value on which to index the input.
        private static readonly SmartProperty<Double, UnidimensionalLookupTableEntry> s_outputValue =
            CreateProperty((UnidimensionalLookupTableEntry entry) => entry.OutputValue,
                           new PersistedDoubleData<UnidimensionalLookupTableEntry>((entry, outputValue) => entry.OnOutputValueChanged(EventArgs.Empty)));

        // Value on the x axis corresponding to this particular point.
        private static readonly SmartProperty<Double, UnidimensionalLookupTableEntry> s_site =
            CreateProperty((UnidimensionalLookupTableEntry entry) => entry.Site,
                           new PersistedDoubleData<UnidimensionalLookupTableEntry>((entry, site) => entry.OnSiteChanged(EventArgs.Empty)));

        /// <summary>
        /// Initializes a new instance of the <see cref="UnidimensionalLookupTableEntry"/> class.
        /// </summary>
        public UnidimensionalLookupTableEntry() {
        }

        /// <inheritdoc/>
        protected override void Deserialize(BinaryReader reader) {
            if(reader == null) {
                throw new ArgumentNullException("reader");
            }

            // The version comes first in the stream, before the base fields, as written by
            // Serialize.
            var persistedVersion = reader.ReadInt32();
            if(persistedVersion > s_currentVersion) {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            // OutputValue is read before Site; Serialize must keep writing them in the same order.
            s_outputValue.Read(this, reader);
            s_site.Read(this, reader);
        }

        /// <inheritdoc/>
        protected override void Serialize(BinaryWriter writer) {
            if(writer == null) {
                throw new ArgumentNullException("writer");
            }

            writer.Write(s_currentVersion);

            base.Serialize(writer);
            // Order must match Deserialize: version, base fields, output value, then site.
            s_outputValue.Write(this, writer);
            s_site.Write(this, writer);
        }

        /// <summary>
        /// Gets or sets the value on which to index the input.
        /// </summary>
        /// <exception cref="NotEditableException">This object cannot be modified.</exception>
        public Double OutputValue {
            get {
                return s_outputValue.GetValue(this);
            }
            set {
                if(LockedByParent) {
                    throw new NotEditableException();
                }
                s_outputValue.SetValue(this, value);
            }
        }

        /// <summary>
        /// Fired when the value of the <see cref="OutputValue"/> property changes.
        /// </summary>
        public event EventHandler OutputValueChanged;

        private void OnOutputValueChanged(EventArgs e) {
            var outputValueChanged = OutputValueChanged;
            if(outputValueChanged != null) {
                outputValueChanged(this, e);
            }
        }

        /// <summary>
        /// Gets or sets the value on the X axis corresponding to this particular point.
        /// </summary>
        /// <exception cref="NotEditableException">This object cannot be modified.</exception>
        public Double Site {
            get {
                return s_site.GetValue(this);
            }
            set {
                if(LockedByParent) {
                    throw new NotEditableException();
                }
                s_site.SetValue(this, value);
            }
        }

        /// <summary>
        /// Fired when the value of the <see cref="Site"/> property changes.
        /// </summary>
        public event EventHandler SiteChanged;

        private void OnSiteChanged(EventArgs e) {
            var siteChanged = SiteChanged;
            if(siteChanged != null) {
                siteChanged(this, e);
            }
        }

        /// <inheritdoc/>
        protected override void OnValidate() {
            base.OnValidate();

            // Clears old errors on both properties so that a value corrected since the last check
            // stops reporting an error.
            ClearErrorsForProperty(s_outputValue);
            ClearErrorsForProperty(s_site);

            // Only NaN is rejected; infinities are not checked here, even though the message asks
            // for a finite value.
            if(Double.IsNaN(OutputValue)) {
                AddErrorForProperty(s_outputValue, new ValidationResult(this, FunctionsResources.LookupTableResultMustBeFinite, ValidationSeverity.Error));
            }

            if(Double.IsNaN(Site)) {
                AddErrorForProperty(s_site, new ValidationResult(this, FunctionsResources.LookupTableAxisSiteValueNotFinite, ValidationSeverity.Error));
            }

            OnAllPropertiesChanged();
        }
    }
}
