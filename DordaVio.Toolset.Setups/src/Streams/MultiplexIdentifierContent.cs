/*
 * Defines a packet content that holds a multiplex identifier and its NumberOfStates count, which
 * is persisted through the static s_numberOfStates smart property. When the count changes, the
 * parent container's contents are told to update their number of states, and NumberOfStatesChanged
 * is raised. Validation checks that the content's length in bits can encode that many states.
 * Serialize and Deserialize write and read a version number first, then the base data, then the
 * count.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
namespace DordaVio.Toolset.Setups.Streams {
    /// <summary>
    /// Represents a value indicating the current multiplex sequence.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class MultiplexIdentifierContent : PacketContent {
        /// <summary>
        /// Written first by Serialize, and compared against on read so data from a newer format is
        /// rejected.
        /// </summary>
        const int s_currentVersion = 1;
        internal MultiplexIdentifierContent(bool measuresAreInBits)
            : base(measuresAreInBits) { }
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            // The read order (version, base data, state count) must match the write order in
            // Serialize.
            var version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);
            s_numberOfStates.Read(this, reader);
        }
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_numberOfStates.Write(this, writer);
        }
        #region Maximum
        /// <summary>
        /// Gets or sets the number of states that can be identified by this content.
        /// </summary>
        [Obsolete("Maximum is obselete, use NumberOfStates instead", true)]
        public int Maximum {
            get { return this.NumberOfStates; }
            set { this.NumberOfStates = value; }
        }

        /// <summary>
        /// Gets or sets the number of states that can be identified by this content.
        /// </summary>
        public int NumberOfStates {
            // Setting throws NotEditableException while the content is locked.
            get { return s_numberOfStates.GetValue(this); }
            set {
                if (!IsEditable) {
                    throw new NotEditableException();
                }
                s_numberOfStates.SetValue(this, value);
            }
        }

        [Obsolete("MaximumChanged is obsolete, use NumberOfStatesChanged instead.", true)]
        public event EventHandler MaximumChanged;

        /// <summary>
        /// Tells the parent container's contents to update their number of states before raising
        /// the obsolete and current change events.
        /// </summary>
        void OnMaximumChanged(EventArgs e) {
            var container = this.Parent as PacketContentContainer;
            if (container != null) {
                container.Contents.UpdateNumberOfStates();
            }

            if (this.MaximumChanged != null) {
                this.MaximumChanged(this, e);
                this.NumberOfStatesChanged(this, e);
            }
        }
        #endregion

        #region NumberOfStates

        /// <summary>
        /// Occurs when the number of states (maximum) changes.
        /// </summary>
        public event EventHandler NumberOfStatesChanged;
        /// <summary>
        /// Only a parent that is a PacketContentContainer is notified, so that its contents can
        /// update their number of states.
        /// </summary>
        void OnNumberOfStatesChanged(EventArgs e) {
            var container = this.Parent as PacketContentContainer;
            if (container != null) {
                container.Contents.UpdateNumberOfStates();
            }
            if (NumberOfStatesChanged != null) {
                NumberOfStatesChanged(this, e);
            }
        }
        #endregion

        /// <summary>
        /// The delegate given to PersistedIntegerData routes to OnNumberOfStatesChanged; the getter
        /// lambda names the public property.
        /// </summary>
        readonly static SmartProperty<int, MultiplexIdentifierContent> s_numberOfStates
            = CreateProperty(
                (MultiplexIdentifierContent identifier) => identifier.NumberOfStates,
                new PersistedIntegerData<MultiplexIdentifierContent>(
                    (identifier, numberOfStates) => identifier.OnNumberOfStatesChanged(EventArgs.Empty)
                )
            );

        /// <summary>
        /// Empty override: this content ignores rate previews.
        /// </summary>
        protected override void OnPreviewRateChanged(int newRate) { }

        protected override void OnValidate() {
            ClearErrorsForProperty(s_numberOfStates);
            base.OnValidate();
            // Length is in bits or bytes depending on MeasuresAreInBits; for example, 2 bytes
            // gives 16 bits.
            var bits = MeasuresAreInBits ? Length : Length * 8;
            // The bits < 31 guard keeps the shift from wrapping, since a C# int shift count is
            // masked to 5 bits. For example, 8 bits gives 1 << 8 = 256, so 300 states fails and
            // 256 passes.
            if (bits < 31 && 1 << bits < NumberOfStates) {
                base.AddErrorForProperty(
                    s_numberOfStates, new ValidationResult(
                            this,
                            StreamsResources.MultiplexIdentifierNotBigEnoughForNumberOfStates,
                            ValidationSeverity.Error
                        )
                );
            }
        }

        protected override string GetName() {
            return StreamsResources.PacketContentType_MultiplexIdentifier;
        }
    }
}
