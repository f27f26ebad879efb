using System;
using System.IO;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.SystemStatuses {
    /// <summary>
    /// Element for each possible SystemStatus enumeration
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class SystemState : SetupElement {
        #region Private fields
        /// <summary>
        /// Version written ahead of the fields. Deserialize rejects any stream with a higher
        /// number, so raise it when the persisted layout changes.
        /// </summary>
        private const int s_currentVersion = 2;
        private static readonly SmartProperty<string, SystemState> s_name = CreateProperty<string, SystemState>(
            (SystemState derived) => derived.Name,
            new PersistedStringData<SystemState>((derived, value) => derived.OnNameChanged(EventArgs.Empty)));
        private static readonly SmartProperty<bool, SystemState> s_isDefault = CreateProperty<bool, SystemState>(
            (SystemState derived) => derived.IsDefault,
            new PersistedBooleanData<SystemState>((derived, value) => derived.OnIsDefaultChanged(EventArgs.Empty)));
        private static readonly SmartProperty<Color, SystemState> s_color = CreateProperty<Color, SystemState>(
            (SystemState derived) => derived.Color,
            new PersistedColorData<SystemState>((derived, value) => derived.OnColorChanged(EventArgs.Empty)));
        #endregion

        #region constructors
        /// <summary>
        /// Creates a new instance of the <see cref="SystemState"/> object
        /// </summary>
        public SystemState() {
            // States made this way carry no fixed value. The parent's CreateStatusChannel numbers
            // them by their position instead.
            HasFixedValue = false;
        }

        /// <summary>
        /// Used by SystemStateCollection.Add with an explicit value, so the state keeps that number
        /// wherever it sits in the collection.
        /// </summary>
        internal SystemState(uint stateValue) {
            HasFixedValue = true;
            FixedValue = stateValue;
        }
        #endregion

        #region persistence
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            int version = reader.ReadInt32();

            // Streams of this version or older are read; only newer ones
            // fail.
            if (version > s_currentVersion) {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            // Must read in exactly the order Serialize writes: base data, name, colour, the
            // default flag, then (from version 2) the fixed value flag and fixed value.
            base.Deserialize(reader);
            s_name.Read(this, reader);
            s_color.Read(this, reader);
            s_isDefault.Read(this, reader);
            if (version >= 2) {
                HasFixedValue = reader.ReadBoolean();
                FixedValue = reader.ReadUInt32();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            // A state without a fixed value keeps the version 1 layout, so setups without fixed
            // values still open in versions that read only version 1.
            writer.Write(HasFixedValue ? s_currentVersion : 1);
            base.Serialize(writer);
            s_name.Write(this, writer);
            s_color.Write(this, writer);
            s_isDefault.Write(this, writer);
            if (HasFixedValue) {
                writer.Write(HasFixedValue);
                writer.Write(FixedValue);
            }
        }
        #endregion

        #region Name

        /// <summary>
        /// Event that is raised when the Name property has changed.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        /// <value>
        /// The Name.
        /// </value>
        public string Name {
            get { return s_name.GetValue(this); }
            set {
                // A locked parent forbids edits. The check runs before the undo token, so a
                // rejected change records nothing.
                if (LockedByParent) {
                    throw new NotEditableException();
                }

                using (GetUndoToken(SystemStatusesResources.ChangeNameUndoToken)) {
                    s_name.SetValue(this, value);

                    // The name becomes entry and default text in the bit field, so the parent's
                    // channel and cached information are rebuilt. Parent is cast to SystemStatus;
                    // a state with no parent skips this.
                    if (Parent != null) {
                        ((SystemStatus)Parent).CreateStatusChannel();
                    }
                }
            }
        }

        /// <summary>
        /// Called when the Name value is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        protected virtual void OnNameChanged(EventArgs e) {
            NotifyEventHandler(NameChanged);
        }

        #endregion

        #region IsDefault

        /// <summary>
        /// Event that is raised when the IsDefault property has changed.
        /// </summary>
        public event EventHandler IsDefaultChanged;

        /// <summary>
        /// Gets or sets the IsDefault.
        /// </summary>
        /// <value>
        /// The IsDefault.
        /// </value>
        public bool IsDefault {
            get { return s_isDefault.GetValue(this); }
            set {
                if (LockedByParent) {
                    throw new NotEditableException();
                }

                using (GetUndoToken(SystemStatusesResources.ChangeIsDefaultUndoToken)) {
                    s_isDefault.SetValue(this, value);

                    // Changing which state is default moves the default text and colour and can
                    // change state values, so the parent's channel is rebuilt.
                    if (Parent != null) {
                        ((SystemStatus)Parent).CreateStatusChannel();
                    }
                }
            }
        }

        /// <summary>
        /// Called when the IsDefault value is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        protected virtual void OnIsDefaultChanged(EventArgs e) {
            NotifyEventHandler(IsDefaultChanged);
        }
        #endregion

        #region Color

        /// <summary>
        /// Event that is raised when the Color property has changed.
        /// </summary>
        public event EventHandler ColorChanged;

        /// <summary>
        /// Gets or sets the Color.
        /// </summary>
        /// <value>
        /// The Color.
        /// </value>
        public System.Windows.Media.Color Color {
            get { return s_color.GetValue(this); }
            set {
                if (LockedByParent) {
                    throw new NotEditableException();
                }

                using (GetUndoToken(SystemStatusesResources.ChangeColorUndoToken)) {
                    s_color.SetValue(this, value);

                    // The colour is copied into the bit field, so the parent's channel is rebuilt.
                    if (Parent != null) {
                        ((SystemStatus)Parent).CreateStatusChannel();
                    }
                }
            }
        }

        /// <summary>
        /// Called when the Color value is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        protected virtual void OnColorChanged(EventArgs e) {
            NotifyEventHandler(ColorChanged);
        }
        #endregion

        #region state value

        /// <summary>
        /// Gets the fixed value
        /// </summary>
        public uint FixedValue { get; private set; }

        /// <summary>
        /// Gets whether a fixed value has been specified
        /// </summary>
        public bool HasFixedValue { get; private set; }
        #endregion

        #region Validation Overrides

        /// <summary>
        /// executes the validation functions for the system status elements setup element.
        /// </summary>
        protected override void OnValidate() {
            base.OnValidate();

            // Earlier name errors are cleared first so repeated validation does not stack them.
            // Null and empty names both fail.
            ClearErrorsForProperty(s_name);

            if (string.IsNullOrEmpty(Name)) {
                AddErrorForProperty(s_name, new ValidationResult(this, 
                    SystemStatusesResources.SystemStateNameMustBeSet, 
                    ValidationSeverity.Error)
                    );
            }
        }
        #endregion
    }
}
