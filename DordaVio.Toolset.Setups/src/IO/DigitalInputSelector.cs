	#region Using directives

#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;

using Res = DordaVio.Toolset.Setups.IO.IOResources;

#endregion

namespace DordaVio.Toolset.Setups.IO
{
    /// <summary>
    ///     Represents a digital input selector, which allows the user to establish which type of digital
    ///     input will be present in a specific slot or using a specific physical connector.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class DigitalInputSelector : SetupElement
    {
        #region Constants

        /// <summary>
        /// Covers the editable flag, fixed flag and input type written after the base data.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        #endregion

        #region Static fields

        private static readonly SmartProperty<bool, DigitalInputSelector> s_isEditable =
            CreateProperty<bool, DigitalInputSelector>(
                input => input.IsEditable,
                new PersistedBooleanData<DigitalInputSelector>(
                    (input, isEditable) => input.OnIsEditableChanged(EventArgs.Empty)));
        /// <summary>
        /// Changes to the fixed flag raise no event.
        /// </summary>
        private static readonly SmartProperty<bool, DigitalInputSelector> s_isFixed =
            CreateProperty<bool, DigitalInputSelector>(
                input => input.IsFixed,
                new PersistedBooleanData<DigitalInputSelector>(
                    (input, isFixed) => { }));
        private static readonly SmartProperty<DigitalInputType, DigitalInputSelector> s_inputType =
            CreateProperty<DigitalInputType, DigitalInputSelector>(
                input => input.InputType,
                new EnumData<DigitalInputSelector, DigitalInputType>(
                    (input, inputType) => input.OnInputTypeChanged(EventArgs.Empty)));
        /// <summary>
        /// Cached once and reused for every DisplayName change notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_displayNamePropertyChangedArgs = new PropertyChangedEventArgs("DisplayName");

        #endregion
        #region Instance fields

        #endregion
        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="DigitalInputSelector"/> class.
        /// </summary>
        /// <param name="name">The selector's name.</param>
        /// <param name="description">The associated physical connector description.</param>
        /// <param name="availableTypes">A list containing all available input types.</param>
        protected DigitalInputSelector(String name, String description, IEnumerable<DigitalInputType> availableTypes)
        {
            // An empty string is rejected the same way as null, still reported as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (string.IsNullOrEmpty(description))
            {
                throw new ArgumentNullException("description");
            }

            // An empty type list also throws, since the first type becomes the initial selection.
            if (availableTypes == null || !availableTypes.Any())
            {
                throw new ArgumentNullException("availableTypes");
            }

            Name = name;
            PhysicalConnectorDescription = description;
            AvailableInputTypes = availableTypes;

            // The initial type is set directly, bypassing the InputType setter, so no input is
            // created and no undo step is recorded.
            s_inputType.SetValue(this, availableTypes.First());
            s_isEditable.SetValue(this, true);
        }

        #endregion
        #region Public methods

        /// <summary>
        ///     When implemented in a derived class, deserializes the setup element from the provided stream.
        /// </summary>
        /// <param name="reader">The binary reader to serialize the element in.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(System.IO.BinaryReader reader)
        {
            Int32 storedVersion = reader.ReadInt32();
            if (storedVersion > s_currentVersion)
            {
                throw new System.IO.IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            // Order is editable, fixed, then type; it must match Serialize exactly.
            s_isEditable.Read(this, reader);
            s_isFixed.Read(this, reader);
            s_inputType.Read(this, reader);
        }

        /// <summary>
        ///     When implemented in a derived class, serializes the setup element into the provided stream.
        /// </summary>
        /// <param name="writer">The binary writer to serialize the element's data into.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(System.IO.BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);

            // Same order as Deserialize reads: editable, fixed, input type.
            s_isEditable.Write(this, writer);
            s_isFixed.Write(this, writer);
            s_inputType.Write(this, writer);
        }

        #endregion
        #region Non-public methods

        /// <summary>
        ///     When implemented in a derived class, creates the input for the selector, with the specified type, and
        ///     sends the appropriate notifications.
        /// </summary>
        /// <param name="type">The desired type of input.</param>
        protected abstract void CreateInput(DigitalInputType type);

        #endregion
        #region Properties

        #region State properties

        /// <summary>
        ///     Gets a value indicating whether this instance can be edited.
        /// </summary>
        /// <value><see langword="true"/> if this instance can be edited; otherwise, <see langword="false"/>.</value>
        public bool IsEditable
        {
            get
            {
                // A lock from the parent overrides the stored flag, so this can return false while
                // the stored value is true.
                return !LockedByParent && s_isEditable.GetValue(this);
            }

            set
            {
                // A fixed selector refuses any change to its editable flag.
                if (IsFixed)
                {
                    throw new NotEditableException();
                } // End if - not editable

                s_isEditable.SetValue(this, value);
            } // End set
        } // End property IsEditable

        #endregion
        #region IsEditableChanged event

        /// <summary>
        ///     Occurs when IsEditable is changed.
        /// </summary>
        /// <remarks>
        ///     <note type="implementer">
        ///         You can override this event to modify the event visibility and allow a derived class to raise it directly.
        ///     </note>
        /// </remarks>
        public event EventHandler IsEditableChanged;

        /// <summary>
        ///     Raises the <see cref="E:IsEditableChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected virtual void OnIsEditableChanged(EventArgs e)
        {
            if (this.IsEditableChanged != null)
            {
                this.IsEditableChanged(this, e);
            }
        }

        #endregion
        #region IsFixed

        /// <summary>
        ///     Gets a value indicating whether this instance is fixed.
        /// </summary>
        /// <value><see langword="true"/> if this instance is fixed; otherwise, <see langword="false"/>.</value>
        /// <remarks>
        ///     <para>
        ///         If this property returns <see langword="true"/>, calls to the property setters and methods will
        ///         throw a <see cref="NotEditableException"/>.
        ///     </para>
        /// </remarks>
        public bool IsFixed
        {
            get
            {
                // True when either the parent lock or the stored fixed flag is set.
                return LockedByParent || s_isFixed.GetValue(this);
            }
        } // End property IsFixed

        #endregion
        #region Name

        /// <summary>
        ///     Gets the elment's name.
        /// </summary>
        /// <value>The name of the element.</value>
        public String Name
        {
            get;
            private set;
        } // End property Name

        #endregion
        #region DisplayName

        /// <summary>
        ///     Gets the elment's persisted display name.
        /// </summary>
        /// <value>The display name of the element.</value>
        public abstract String DisplayName
        {
            get;
            set;
        } // End property DisplayName

        /// <summary>
        ///     Occurs when DisplayName is changed.
        /// </summary>
        /// <remarks>
        ///     <note type="implementer">
        ///         You can override this event to modify the event visibility and allow a derived class to raise it directly.
        ///     </note>
        /// </remarks>
        public event EventHandler DisplayNameChanged;

        /// <summary>
        ///     Raises the <see cref="E:DisplayNameChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected virtual void OnDisplayNameChanged(EventArgs e)
        {
            if (this.DisplayNameChanged != null)
            {
                this.DisplayNameChanged(this, e);
            }

            // Both the dedicated event and the general property change notification are raised.
            OnPropertyChanged(s_displayNamePropertyChangedArgs);
        }

        #endregion
        #region AvailableInputTypes

        /// <summary>
        ///     Gets the list of all input types that are available for the selector
        /// </summary>
        public IEnumerable<DigitalInputType> AvailableInputTypes
        {
            get;
            private set;
        } // End property AvailableInputTypes

        #endregion
        #region InputType

        /// <summary>
        ///     Gets the input that corresponds to the selector.
        /// </summary>
        public abstract DigitalInput Input
        {
            get;
        } // End property Input

        /// <summary>
        ///     Gets or sets the currently selected input type.
        /// </summary>
        /// <value>The type of input that will be present for this input.</value>
        public DigitalInputType InputType
        {
            get
            {
                return s_inputType.GetValue(this);
            }

            set
            {
                // Checks editability before range, so a non editable selector throws
                // NotEditableException even for an unavailable type.
                if (!IsEditable)
                {
                    throw new NotEditableException();
                } // End if - noneditable

                if (!AvailableInputTypes.Contains(value))
                {
                    throw new ArgumentOutOfRangeException("value");
                } // End if - unsupported input type

                // Setting the current type again is a no-op, so no input is rebuilt and no undo
                // step is recorded.
                if (s_inputType.GetValue(this) == value)
                {
                    return;
                }

                // The input is recreated before the type is stored, both inside one undo step so
                // they are undone together.
                using (GetUndoToken(Res.ChangeInputTypeUndoMessage))
                {
                    CreateInput(value);
                    s_inputType.SetValue(this, value);
                } // End using
            } // End set
        } // End property InputType

        /// <summary>
        ///     Occurs when InputType is changed.
        /// </summary>
        /// <remarks>
        ///     <note type="implementer">
        ///         You can override this event to modify the event visibility and allow a derived class to raise it directly.
        ///     </note>
        /// </remarks>
        public event EventHandler InputTypeChanged;

        /// <summary>
        ///     Raises the <see cref="E:InputTypeChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected virtual void OnInputTypeChanged(EventArgs e)
        {
            if (this.InputTypeChanged != null)
            {
                this.InputTypeChanged(this, e);
            }
        }

        #endregion
        #region PhysicalConnectorDescription

        /// <summary>
        ///     Gets or sets the physical connector description, which instructs the user which physical connector
        ///     value needs to be connected for this input in the DAS hardware.
        /// </summary>
        /// <value>A string containing the physical connector description.</value>
        public String PhysicalConnectorDescription
        {
            get;
            private set;
        } // End property PhysicalConnectorDescription

        #endregion

        #endregion
    } // End class DigitalInputSelector
} // End namespace DordaVio.Toolset.Setups.IO
