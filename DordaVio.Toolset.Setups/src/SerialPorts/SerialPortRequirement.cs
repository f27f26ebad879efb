/*
 * Describes a serial port resource requirement whose settings are held in static SmartProperty
 * descriptors rather than instance fields. Each descriptor is built from a getter expression and a
 * typed data handler whose callback calls OnChanged(EventArgs.Empty) on the requirement. The
 * public properties read through their descriptor, and write through it only when the requirement
 * is not read-only. Serialize and Deserialize stream a version number, then the base data, then
 * every setting in one fixed order. OnValidate adds a baud-rate error on top of the base checks.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.SerialPorts
{
    /// <summary>
    /// <see cref="Requirement"/> for a serial port <see cref="RequiredResource"/> which needs to meet certain settings.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class SerialPortRequirement : ResourceRequirement<SerialPort>
    {
        /// <summary>
        /// Written first by Serialize. Deserialize rejects any stream stamped with a larger number,
        /// and reads streams stamped 1 or lower with the same layout.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// The callback ignores the value it receives. It only calls OnChanged(EventArgs.Empty) on
        /// the owning requirement, and every other descriptor below uses the same callback.
        /// </summary>
        private static readonly SmartProperty<SerialPortDataDirection, SerialPortRequirement> s_direction =
            CreateProperty<SerialPortDataDirection, SerialPortRequirement>(
                requirement => requirement.Direction, new EnumData<SerialPortRequirement, SerialPortDataDirection>((requirement, direction) => requirement.OnChanged(EventArgs.Empty)));

        /// <summary>
        /// Uses an integer data handler instead of an enum handler. This descriptor is also the key
        /// under which OnValidate clears and adds baud-rate errors.
        /// </summary>
        private static readonly SmartProperty<Int32, SerialPortRequirement> s_baudRate =
            CreateProperty<Int32, SerialPortRequirement>(
                requirement => requirement.BaudRate, new PersistedIntegerData<SerialPortRequirement>((requirement, baudRate) => requirement.OnChanged(EventArgs.Empty)));

        private static readonly SmartProperty<SerialPortInterface, SerialPortRequirement> s_interface =
            CreateProperty<SerialPortInterface, SerialPortRequirement>(
                requirement => requirement.Interface, new EnumData<SerialPortRequirement, SerialPortInterface>((requirement, newInterface) => requirement.OnChanged(EventArgs.Empty)));

        private static readonly SmartProperty<SerialPortParity, SerialPortRequirement> s_parity =
            CreateProperty<SerialPortParity, SerialPortRequirement>(
                requirement => requirement.Parity, new EnumData<SerialPortRequirement, SerialPortParity>((requirement, parity) => requirement.OnChanged(EventArgs.Empty)));

        private static readonly SmartProperty<SerialPortStopPeriodDuration, SerialPortRequirement> s_stopBits =
            CreateProperty<SerialPortStopPeriodDuration, SerialPortRequirement>(
                requirement => requirement.StopBits, new EnumData<SerialPortRequirement, SerialPortStopPeriodDuration>((requirement, stopBits) => requirement.OnChanged(EventArgs.Empty)));

        private static readonly SmartProperty<SerialPortDataBitCount, SerialPortRequirement> s_bitsPerCharacter =
            CreateProperty<SerialPortDataBitCount, SerialPortRequirement>(
                requirement => requirement.DataBitCount, new EnumData<SerialPortRequirement, SerialPortDataBitCount>((requirement, bitsPerCharacter) => requirement.OnChanged(EventArgs.Empty)));

        /// <summary>
        /// Backs IsExclusive.
        /// </summary>
        private static readonly SmartProperty<bool, SerialPortRequirement> s_isExculsive =
            CreateProperty<bool, SerialPortRequirement>(
                requirement => requirement.IsExclusive, new PersistedBooleanData<SerialPortRequirement>((requirement, exculsive) => requirement.OnChanged(EventArgs.Empty)));

        /// <summary>
        /// Backs InterfaceConstraintApplies and is the last value in the stream layout.
        /// </summary>
        private static readonly SmartProperty<bool, SerialPortRequirement> s_interfaceConstraintApplies =
            CreateProperty<bool, SerialPortRequirement>(
                requirement => requirement.InterfaceConstraintApplies, new PersistedBooleanData<SerialPortRequirement>((requirement, interfaceConstraintApplies) => requirement.OnChanged(EventArgs.Empty)));

        /// <summary>
        /// Constructs a new instance of a <see cref="SerialPortRequirement"/>.
        /// </summary>
        /// <param name="validation">
        /// The scope restricted to which resources may be allocated to this requirement.
        /// </param>
        /// <param name="fixedRequirements">
        /// Describes whether this <see cref="Requirement"/> can be enabled and/or deleted by the user.
        /// </param>
        public SerialPortRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        {
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Must be the first value read, because Serialize writes the version before anything
            // else.
            int currentVersion = reader.ReadInt32();

            // Example: a stream stamped 2 against a current version of 1 throws here, before any
            // base or setting data is consumed.
            if (currentVersion > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            // Base data sits between the version and this class's settings, so the base must
            // consume exactly what base.Serialize wrote.
            base.Deserialize(reader);

            // BinaryReader reads sequentially with no field names. This order must match Serialize
            // exactly, or values land in the wrong properties.
            s_baudRate.Read(this, reader);
            s_bitsPerCharacter.Read(this, reader);
            s_direction.Read(this, reader);
            s_isExculsive.Read(this, reader);
            s_interface.Read(this, reader);
            s_parity.Read(this, reader);
            s_stopBits.Read(this, reader);
            // Read unconditionally, so every accepted version is expected to contain this flag.
            s_interfaceConstraintApplies.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Writes a 4-byte Int32, which matches ReadInt32 in Deserialize.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_baudRate.Write(this, writer);
            s_bitsPerCharacter.Write(this, writer);
            s_direction.Write(this, writer);
            s_isExculsive.Write(this, writer);
            s_interface.Write(this, writer);
            s_parity.Write(this, writer);
            s_stopBits.Write(this, writer);
            s_interfaceConstraintApplies.Write(this, writer);
        }

        /// <summary>
        /// Gets or sets the resource key for the <see cref="RequiredResource"/>.
        /// </summary>
        public new SerialPortKey Key
        {
            // The "as" cast yields null when the stored ResourceKey is not a SerialPortKey.
            get { return ResourceKey as SerialPortKey; }
            // Unlike the setting properties below, this setter has no IsReadOnly check and assigns
            // ResourceKey directly.
            set { ResourceKey = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="SerialPortDataDirection"/> of this <see cref="SerialPortRequirement"/>.
        /// </summary>
        public SerialPortDataDirection Direction
        {
            get
            {
                return s_direction.GetValue(this);
            }
            set
            {
                // Every setting setter follows this pattern. When IsReadOnly is true, the value is
                // not stored and NotEditableException is thrown. Otherwise, the descriptor stores
                // it.
                if (!IsReadOnly)
                {
                    s_direction.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Gets or sets the baud rate of this <see cref="SerialPortRequirement"/>.
        /// </summary>
        public Int32 BaudRate
        {
            get
            {
                return s_baudRate.GetValue(this);
            }
            set
            {
                if (!IsReadOnly)
                {
                    // Any int is accepted here, including zero and negatives. Only OnValidate
                    // reports a non-positive rate.
                    s_baudRate.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="SerialPortInterface"/> of this <see cref="SerialPortRequirement"/>.
        /// </summary>
        public SerialPortInterface Interface
        {
            get
            {
                return s_interface.GetValue(this);
            }
            set
            {
                if (!IsReadOnly)
                {
                    s_interface.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the <see cref="Interface"/> constraint applies to this <see cref="SerialPortRequirement"/>.
        /// </summary>
        public bool InterfaceConstraintApplies
        {
            get
            {
                return s_interfaceConstraintApplies.GetValue(this);
            }
            set
            {
                if (!IsReadOnly)
                {
                    // The flag is stored independently of Interface, and setting one does not
                    // change the other.
                    s_interfaceConstraintApplies.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="SerialPortParity"/> of this <see cref="SerialPortRequirement"/>.
        /// </summary>
        public SerialPortParity Parity
        {
            get
            {
                return s_parity.GetValue(this);
            }
            set
            {
                if (!IsReadOnly)
                {
                    s_parity.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="SerialPortStopPeriodDuration"/> of this <see cref="SerialPortRequirement"/>.
        /// </summary>
        public SerialPortStopPeriodDuration StopBits
        {
            get
            {
                return s_stopBits.GetValue(this);
            }
            set
            {
                if (!IsReadOnly)
                {
                    s_stopBits.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="SerialPortDataBitCount"/> of this <see cref="SerialPortRequirement"/>.
        /// </summary>
        public SerialPortDataBitCount DataBitCount
        {
            get
            {
                return s_bitsPerCharacter.GetValue(this);
            }
            set
            {
                if (!IsReadOnly)
                {
                    s_bitsPerCharacter.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the requirement is exclusive. It is stored through s_isExculsive
        /// and follows the same read-only rule as the other settings.
        /// </summary>
        public bool IsExclusive
        {
            get
            {
                return s_isExculsive.GetValue(this);
            }
            set
            {
                if (!IsReadOnly)
                {
                    s_isExculsive.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource)
        {
            // Formats the message in the current culture and inserts the offending resource's
            // name.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, SerialPortsResources.ResourceIsNotASerialPort, resource.Name);
        }

        protected override void OnValidate()
        {
            // Clears earlier baud-rate errors first so a corrected value loses its old error.
            // Example: BaudRate 0 adds an error. After setting 9600 and validating again, the
            // error is removed here and not re-added.
            this.ClearErrorsForProperty(s_baudRate);

            base.OnValidate();

            // A disabled requirement gets no baud-rate error, even when BaudRate is 0 or negative.
            if (IsEnabled && BaudRate <= 0)
            {
                AddErrorForProperty(s_baudRate, new ValidationResult(this, SerialPortsResources.BaudRateNegative, ValidationSeverity.Error));
            }
        }

        protected override string GetResourceTypeDisplayName()
        {
            // The display name comes from the SerialPortKey type rather than from this
            // requirement's own type.
            return DordaVio.Toolset.Setups.ResourceKey.GetTypeDisplayName(typeof(SerialPortKey));
        }
    }
}
