/*
 * Models one condition of an alarm: a source key (channel, bit field channel or system status), a
 * comparison operand, and a threshold held either as a numeric Value or as a named StringValue
 * entry. Every property lives in a SmartProperty whose change callbacks raise the public events.
 * The setters run a fixed chain (key or type conversion, UpdateValue, operand narrowing, then
 * UpdateSourceRequirement), so the hidden requirement objects follow the current Source, BitField
 * and StringValue. Once the element is initialized, HookupSource caches the resolved channel and
 * listens to it, so quantity, unit and bit field changes re-run UpdateValue or revalidation.
 * Serialize and Deserialize handle the properties in one fixed order under a version number, and
 * OnValidate reports self-reference, empty-source and threshold-range problems.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using DordaVio;
using DordaVio.Toolset;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.SystemStatuses;

namespace DordaVio.Toolset.Setups.Alarms
{
    /// <summary>
    /// A qualifier of an alarm of a <see cref="Toolset.Setups.Alarms.Alarm"/>.
    /// This moved to DordaVio.Toolset.Metadata.Core and is now deprecated
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class AlarmQualifier : SetupElement
    {
        /// <summary>
        /// Written first by Serialize. Deserialize rejects any stream with a higher number and
        /// branches on lower ones: version 1 has no bit field, and versions up to 2 store the
        /// source key without a presence flag.
        /// </summary>
        private const int s_currentPersistenceVersion = 3;

        /// <summary>
        /// Source kinds offered to a main condition, returned by AvailableSourceTypes and enforced
        /// by the SourceType setter.
        /// </summary>
        private static readonly QualifierSourceType[] ConditionSourceTypes = {
            QualifierSourceType.Channel,
            QualifierSourceType.BitFieldChannel
        };

        /// <summary>
        /// Source kinds offered to a qualifier that is not the main condition; plain channels are
        /// not among them.
        /// </summary>
        private static readonly QualifierSourceType[] QualifierSourceTypes = {
            QualifierSourceType.BitFieldChannel,
            QualifierSourceType.SystemStatus
        };

        /// <summary>
        /// Operands listed by AvailableOperands when SourceType is Channel.
        /// </summary>
        private static readonly QualifierOperand[] AllOperands = {
            QualifierOperand.LessThan, QualifierOperand.LessThanOrEqual, QualifierOperand.Equal, QualifierOperand.NotEqual, QualifierOperand.GreaterThanOrEqual, QualifierOperand.GreaterThan
        };

        /// <summary>
        /// Operands listed by AvailableOperands for bit field channel and system status sources,
        /// which are matched by entry name rather than by magnitude.
        /// </summary>
        private static readonly QualifierOperand[] BitwiseOperands = {
            QualifierOperand.Equal
        };

        #region SourceType

        private event EventHandler m_SourceTypeChanged;
        /// <summary>
        /// Backing store for SourceType; its change callback goes through OnSourceTypeChanged,
        /// which also refreshes the operand and bit field lists.
        /// </summary>
        private static readonly SmartProperty<QualifierSourceType, AlarmQualifier> s_sourceType =
            CreateProperty(
                qualifier => qualifier.SourceType,
                new EnumData<AlarmQualifier, QualifierSourceType>((qualifier, value) => qualifier.OnSourceTypeChanged(EventArgs.Empty)));

        #endregion // SourceType

        #region Source

        private event EventHandler m_SourceChanged;
        /// <summary>
        /// Backing store for Source. SourceKeyData receives a getter for SourceType because reading
        /// a key from a stream needs to know which key class to build.
        /// </summary>
        private static readonly SmartProperty<ResourceKey, AlarmQualifier> s_source =
            CreateProperty(
                qualifier => qualifier.Source,
                new SourceKeyData(qualifier => qualifier.SourceType, (qualifier, value) => qualifier.OnSourceChanged(EventArgs.Empty)));

        #endregion // Source

        #region Operand

        private event EventHandler m_OperandChanged;
        /// <summary>
        /// Backing store for Operand; a change also re-announces AvailableOperands.
        /// </summary>
        private static readonly SmartProperty<QualifierOperand, AlarmQualifier> s_operand =
            CreateProperty(
                qualifier => qualifier.Operand,
                new EnumData<AlarmQualifier, QualifierOperand>((qualifier, value) => qualifier.OnOperandChanged(EventArgs.Empty)));

        #endregion // Operand

        #region Value

        /// <summary>
        /// Threshold used for comparisons against a numeric channel. UpdateValue replaces it when
        /// the channel's data type is converted, and the private Value setter raises the property
        /// change.
        /// </summary>
        private static readonly SmartProperty<VariableQuantityValue, AlarmQualifier> s_value =
            CreateProperty(
                qualifier => qualifier.Value,
                new SetupElementData<AlarmQualifier, VariableQuantityValue>());

        #endregion // Value

        #region StringValue

        private event EventHandler m_StringValueChanged;
        /// <summary>
        /// Holds the selected bit field entry or system state name; UpdateValue empties it when the
        /// source type is a plain channel.
        /// </summary>
        private static readonly SmartProperty<string, AlarmQualifier> s_stringValue =
            CreateProperty(
                qualifier => qualifier.StringValue,
                new PersistedStringData<AlarmQualifier>((qualifier, value) => qualifier.OnStringValueChanged(EventArgs.Empty)));

        #endregion // StringValue

        #region BitField

        private event EventHandler m_BitFieldChanged;
        /// <summary>
        /// Name of the selected bit field within a bit field channel source; the setter turns null
        /// into empty.
        /// </summary>
        private static readonly SmartProperty<string, AlarmQualifier> s_bitField =
            CreateProperty(
                qualifier => qualifier.BitField,
                new PersistedStringData<AlarmQualifier>((qualifier, bitField) => qualifier.OnBitFieldChanged(EventArgs.Empty)));

        #endregion // BitField

        #region SourceRequirement

        /// <summary>
        /// Hidden requirement describing the source resource, rebuilt by UpdateSourceRequirement
        /// and null while Source is null.
        /// </summary>
        private static readonly SmartProperty<ResourceRequirement, AlarmQualifier> s_sourceRequirement =
            CreateHiddenProperty(new SmartPropertyData<AlarmQualifier, ResourceRequirement>());

        /// <summary>
        /// Hidden requirement for the selected bit field and entry; UpdateSourceRequirement sets it
        /// only for bit field channel sources.
        /// </summary>
        private static readonly SmartProperty<Channels.BitFieldEntryRequirement, AlarmQualifier> s_bitFieldRequirement = CreateHiddenProperty(new SmartPropertyData<AlarmQualifier, Channels.BitFieldEntryRequirement>());

        #endregion // SourceRequirement

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static AlarmQualifier()
        {
            // Links errors from the hidden requirements into the visible properties: source
            // requirement errors show on Source, and bit field entry requirement errors show on
            // Source, BitField and StringValue.
            s_source.LinkErrorsFrom(s_sourceRequirement);
            s_source.LinkErrorsFrom(s_bitFieldRequirement);
            s_bitField.LinkErrorsFrom(s_bitFieldRequirement);
            s_stringValue.LinkErrorsFrom(s_bitFieldRequirement);
        }

        #region Instantiation

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        internal AlarmQualifier(bool isMainCondition)
        {
            // Deserialize may overwrite this flag later. It decides AvailableSourceTypes and
            // enables the multiple-field check in OnValidate.
            m_isMainCondition = isMainCondition;

            // Defaults: a main condition starts as a channel compared with GreaterThan, any other
            // qualifier as a system status compared with Equal. Both start with a 64-bit floating
            // point value and an empty string value.
            if (isMainCondition)
            {
                // SetValue is used directly, so no LockedByParent check, undo scope or UpdateValue
                // chain runs during construction.
                s_sourceType.SetValue(this, QualifierSourceType.Channel);
                s_operand.SetValue(this, QualifierOperand.GreaterThan);
            }
            else
            {
                s_sourceType.SetValue(this, QualifierSourceType.SystemStatus);
                s_operand.SetValue(this, QualifierOperand.Equal);
            }
            s_value.SetValue(this, new VariableQuantityValue(DataType.F64));
            s_stringValue.SetValue(this, String.Empty);

            // Source is still null here, so this leaves both requirements null.
            UpdateSourceRequirement();
        }

        #endregion // Instantiation

        #region Persistence

        /// <summary>
        /// The write order here is exactly the read order in Deserialize. Changing one means
        /// changing the other and raising the persistence version.
        /// </summary>
        protected override void Serialize(System.IO.BinaryWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            writer.Write(s_currentPersistenceVersion);
            base.Serialize(writer);
            writer.Write(m_isMainCondition);

            // The source type is written before the source because SourceKeyData.Read picks the
            // key class from the SourceType already read.
            s_sourceType.Write(this, writer);

            // Starting in version 3, QualifierSource implements persistence via its derived classes ChannelKey
            // and SystemStatusKey, so we can just use standard persistence mechanisms here.
            s_source.Write(this, writer);

            s_operand.Write(this, writer);
            s_value.Write(this, writer);
            s_stringValue.Write(this, writer);
            s_bitField.Write(this, writer);
        }

        /// <summary>
        /// Mirrors Serialize field by field, adapting to older stream versions, then restores
        /// requirements and hooks from the loaded values.
        /// </summary>
        protected override void Deserialize(System.IO.BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            int version = reader.ReadInt32();
            // Streams from a newer version cannot be read; older ones are handled by the version
            // branches below.
            if (version > s_currentPersistenceVersion)
                throw new System.IO.IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);
            // Taken from the stream, so a deserialized qualifier uses the stored flag rather than
            // the constructor argument.
            m_isMainCondition = reader.ReadBoolean();

            s_sourceType.Read(this, reader);

            // Versions 1 and 2 store the key bare, without the presence flag SourceKeyData writes,
            // so the key is built straight from the reader by type. Channel and BitFieldChannel
            // both use ChannelKey, and this path never yields a null source.
            if (version <= 2)
            {
                switch (SourceType)
                {
                    case QualifierSourceType.Channel:
                        s_source.SetValue(this, new ChannelKey(reader));
                        break;
                    case QualifierSourceType.BitFieldChannel:
                        s_source.SetValue(this, new ChannelKey(reader));
                        break;
                    case QualifierSourceType.SystemStatus:
                        s_source.SetValue(this, new SystemStatusKey(reader));
                        break;
                    default:
                        throw new UnexpectedEnumValueException("SystemStatus", (int)SourceType, typeof(QualifierSourceType));
                }
            }
            else
                s_source.Read(this, reader);

            s_operand.Read(this, reader);
            s_value.Read(this, reader);
            s_stringValue.Read(this, reader);
            // Version 1 streams end after StringValue, so BitField keeps the value it held before
            // reading.
            if (version > 1)
                s_bitField.Read(this, reader);

            // Requirements are rebuilt from the loaded values. HookupSource only clears old
            // subscriptions until the element has been initialized.
            UpdateSourceRequirement();
            HookupSource();
        }

        #endregion // Persistence

        #region Validation

        /// <summary>
        /// Errors on the three properties are cleared first so a revalidation does not keep stale
        /// results; the base validation then runs before the qualifier's own checks.
        /// </summary>
        protected override void OnValidate()
        {
            ClearErrorsForProperty(s_source);
            ClearErrorsForProperty(s_value);
            ClearErrorsForProperty(s_stringValue);

            base.OnValidate();

            // A disabled parent turns self-reference and empty-source findings into warnings; the
            // range and bit field count findings are always warnings.
            var severity = Parent.IsEnabled ? ValidationSeverity.Error : ValidationSeverity.Warning;
            if (Source != null)
            {
                // Null for a system status source, which skips the self-reference checks.
                var channelKey = Source as ChannelKey;
                switch (SourceType)
                {
                    // A channel source with the same name as the owning alarm refers to that alarm
                    // itself, and the error is put on StringValue. Parent is cast to Alarm here.
                    case QualifierSourceType.Channel:
                        // Check for recursions of a channel in its own status channel alarms
                        if (channelKey != null && channelKey.Name == ((Alarm)Parent).Name)
                            AddErrorForProperty(s_stringValue, new ValidationResult(this, AlarmsResources.OwnStatusChannelValidationError, severity));
                        break;
                    // Besides the self-reference check, a main condition on a cached bit field
                    // channel that defines more than one bit field gets a warning naming that
                    // channel.
                    case QualifierSourceType.BitFieldChannel:
                        // Check for recursions of a channel in its own status channel alarms
                        if (channelKey != null && channelKey.Name == ((Alarm)Parent).Name)
                            AddErrorForProperty(s_stringValue, new ValidationResult(this, AlarmsResources.OwnStatusChannelValidationError, severity));
                        // Main condition cannot have a bit field with more than one entry
                        if (IsMainCondition && m_bitFieldChannel != null && m_bitFieldChannel.BitFields != null && m_bitFieldChannel.BitFields.Count > 1)
                            AddErrorForProperty(s_stringValue, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, AlarmsResources.MainConditionDoesNotSupportMultipleFields, m_bitFieldChannel.Name), ValidationSeverity.Warning));
                        break;
                    case QualifierSourceType.SystemStatus:
                        break;

                    default:
                        throw new UnexpectedEnumValueException("SystemStatus", (int)SourceType, typeof(QualifierSourceType));
                }

                // Check the value against the data type of the source channel
                if (m_channel != null)
                {
                    // m_channel is set only by HookupSource for a resolved ChannelKey source, so
                    // this range check runs for channel and bit field channel sources only.
                    var orgQuantity = m_channel.DataType;
                    bool isMinimum;
                    bool isMaximum;
                    // CheckRangeForType reports through two out flags whether Value is above the
                    // data type's maximum or below its minimum. Only one message is added, checked
                    // in the order maximum, minimum, then whether the value is valid for the type
                    // at all.
                    Value.CheckRangeForType(orgQuantity, out isMaximum, out isMinimum);
                    if (isMaximum)
                    {
                        // The enumerated value is too big to fit
                        AddErrorForProperty(s_value, new ValidationResult(this, string.Format(CultureInfo.CurrentCulture,
                            AlarmsResources.QualifierThresholdTooBigForSource, Value.Contents, orgQuantity.MaxValue(), m_channel.Name), ValidationSeverity.Warning));
                    }
                    else if (isMinimum)
                    {
                        // The enumerated value is too small to fit
                        AddErrorForProperty(s_value, new ValidationResult(this, string.Format(CultureInfo.CurrentCulture,
                            AlarmsResources.QualifierThresholdTooSmallForSource, Value.Contents, orgQuantity.MinValue(), m_channel.Name), ValidationSeverity.Warning));
                    }
                    else if (!Value.IsValueValidForType(orgQuantity))
                    {
                        // The enumerated value does not exist in the enum type
                        AddErrorForProperty(s_value, new ValidationResult(this, string.Format(
                            CultureInfo.CurrentCulture, AlarmsResources.QualifierThresholdNotValidForSource, Value.Contents, m_channel.Name), ValidationSeverity.Warning));
                    }
                }
            }
            else
                AddErrorForProperty(s_source, new ValidationResult(this, AlarmsResources.SourceEmptyValidationError, severity));
        }

        #endregion // Validation

        #region Members

        #region SourceType

        public QualifierSourceType SourceType
        {
            get { return s_sourceType.GetValue(this); }
            set
            {
                // Every setter in this class except the private ones throws NotEditableException
                // while the parent holds the lock.
                if (LockedByParent)
                    throw new NotEditableException();

                // Rejects kinds not in AvailableSourceTypes, for example SystemStatus on a main
                // condition or Channel on any other qualifier.
                if (!AvailableSourceTypes.Contains(value))
                    throw new UnexpectedEnumValueException("value", (int)value, typeof(QualifierSourceType));

                // An unchanged type opens no undo step and runs no follow-up.
                if (s_sourceType.GetValue(this) != value)
                {
                    // All follow-up changes share this one undo step.
                    using (GetUndoToken(AlarmsResources.UndoQualifierSetSourceType))
                    {
                        // UpdateValue runs before the type is stored and is passed the new type.
                        // It resolves the source by name, so it works while the key is still of
                        // the old kind. For a Channel target it clears BitField and StringValue;
                        // for the other kinds it keeps StringValue only when the resolved resource
                        // defines it.
                        UpdateValue(value);

                        s_sourceType.SetValue(this, value);

                        // The key is then converted to match the type, operands are narrowed to
                        // Equal or NotEqual for non-channel types, and the requirements are
                        // rebuilt from the final values.
                        UpdateSourceFromSourceType();
                        UpdateOperandFromSourceType();
                        UpdateSourceRequirement();
                    }
                }
            }
        }

        public event EventHandler SourceTypeChanged
        {
            add { m_SourceTypeChanged += value; }
            remove { m_SourceTypeChanged -= value; }
        }

        /// <summary>
        /// AvailableOperands is announced before the public event, and the two bit field lists
        /// after it, because all three are computed from SourceType.
        /// </summary>
        private void OnSourceTypeChanged(EventArgs eventArgs)
        {
            OnPropertyChanged(s_availableOperandsPropertyChangedArgs);

            if (m_SourceTypeChanged != null)
                m_SourceTypeChanged(this, eventArgs);

            OnPropertyChanged(s_bitFieldsPropertyChangedArgs);
            OnPropertyChanged(s_bitFieldEntriesPropertyChangedArgs);
        }

        #endregion // SourceType

        #region Source

        public ResourceKey Source
        {
            get { return s_source.GetValue(this); }
            set
            {
                if (LockedByParent)
                    throw new NotEditableException();

                // Only channel keys, system status keys or null are accepted.
                if (value != null && !(value is ChannelKey || value is SystemStatusKey))
                    throw new ArgumentException("Qualifier sources must be either channels or strategies");

                // Keys are compared with ResourceKeyComparer, so assigning an equal key does
                // nothing.
                if (!ResourceKeyComparer<ResourceKey>.Default.Equals(value, Source))
                {
                    using (GetUndoToken(AlarmsResources.UndoQualifierSetSource))
                    {
                        s_source.SetValue(this, value);

                        // The type is inferred from what the new key resolves to, and hooks move
                        // to the new channel. UpdateBitField then preselects the first bit field
                        // and entry, before UpdateValue settles the values for the resulting type.
                        UpdateSourceTypeFromSource();

                        HookupSource();

                        UpdateBitField();
                        UpdateValue(SourceType);
                        UpdateSourceRequirement();
                    }
                }
            }
        }

        /// <summary>
        /// Goes through the public BitField and StringValue setters, so each runs its own
        /// LockedByParent check, nested undo scope and requirement rebuild, and BitField also runs
        /// UpdateValue. Example: a bit field channel with fields [Mode, Fault], where Mode has
        /// entries [Off, On], ends with BitField Mode and StringValue Off. Sources that are not bit
        /// field channels, or that define no bit fields, are left untouched.
        /// </summary>
        private void UpdateBitField()
        {
            // If the source is changed, the first available BitField is used
            if (Source != null)
            {
                var sourceResource = Setup.ResolveResource(Source);
                var bitFieldChannel = sourceResource as BitFieldChannel;
                if (bitFieldChannel != null && bitFieldChannel.BitFields != null &&
                    bitFieldChannel.BitFields.Any())
                {
                    var bitField = bitFieldChannel.BitFields.First();
                    BitField = bitField.Name;
                    if (bitField.Entries != null && bitField.Entries.Any())
                        StringValue = bitField.Entries.First().Name;
                }
            }
        }

        public event EventHandler SourceChanged
        {
            add { m_SourceChanged += value; }
            remove { m_SourceChanged -= value; }
        }

        /// <summary>
        /// Both bit field lists are re-announced because they are computed from Source.
        /// </summary>
        private void OnSourceChanged(EventArgs eventArgs)
        {
            if (m_SourceChanged != null)
                m_SourceChanged(this, eventArgs);

            OnPropertyChanged(s_bitFieldsPropertyChangedArgs);
            OnPropertyChanged(s_bitFieldEntriesPropertyChangedArgs);
        }

        #endregion // Source

        #region Operand

        /// <summary>
        /// The value goes straight to the smart property without an undo scope, and s_operand's
        /// callback raises OperandChanged.
        /// </summary>
        public QualifierOperand Operand
        {
            get { return s_operand.GetValue(this); }
            set
            {
                if (LockedByParent)
                    throw new NotEditableException();

                s_operand.SetValue(this, value);
            }
        }

        public event EventHandler OperandChanged
        {
            add { m_OperandChanged += value; }
            remove { m_OperandChanged -= value; }
        }

        /// <summary>
        /// AvailableOperands is re-announced together with the operand itself.
        /// </summary>
        private void OnOperandChanged(EventArgs eventArgs)
        {
            OnPropertyChanged(s_availableOperandsPropertyChangedArgs);

            if (m_OperandChanged != null)
                m_OperandChanged(this, eventArgs);
        }

        #endregion // Operand

        #region Value

        /// <summary>
        /// The private setter moves the content and unit listeners from the old value object to the
        /// new one, then announces Value. UpdateValue uses it when converting the data type.
        /// </summary>
        public VariableQuantityValue Value
        {
            get { return s_value.GetValue(this); }
            private set
            {
                UnhookValuePropertyEvents();
                s_value.SetValue(this, value);
                HookupValuePropertyEvents();
                OnPropertyChanged(s_valuePropertyChangedArgs);
            }
        }

        private void UnhookValuePropertyEvents()
        {
            Value.ContentsChanged -= Value_ContentsChanged;
            Value.UnitChanged -= Value_UnitChanged;
        }

        private void HookupValuePropertyEvents()
        {
            Value.ContentsChanged += Value_ContentsChanged;
            Value.UnitChanged += Value_UnitChanged;
        }

        /// <summary>
        /// Edits inside the value object revalidate the Value property, which reruns the range
        /// checks in OnValidate.
        /// </summary>
        private void Value_ContentsChanged(object sender, EventArgs e)
        {
            s_value.Revalidate(this);
        }

        private void Value_UnitChanged(object sender, EventArgs e)
        {
            s_value.Revalidate(this);
        }

        #endregion // Value

        #region StringValue

        /// <summary>
        /// Compared ordinally, and null is stored as given. Each change rebuilds the requirements,
        /// which copy StringValue as the bit field entry or system state.
        /// </summary>
        public string StringValue
        {
            get { return s_stringValue.GetValue(this); }
            set
            {
                if (LockedByParent)
                    throw new NotEditableException();

                if (s_stringValue.GetValue(this) != value)
                {
                    using (GetUndoToken(AlarmsResources.SetStringValueUndoToken))
                    {
                        s_stringValue.SetValue(this, value);
                        UpdateSourceRequirement();
                    }
                }
            }
        }

        #endregion // StringValue

        #region BitField

        /// <summary>
        /// Null becomes empty before comparing, so null and empty count as the same selection. A
        /// change re-runs UpdateValue, which keeps StringValue if the new bit field has an entry of
        /// that name and otherwise picks its first entry, or empty if there is none.
        /// </summary>
        public string BitField
        {
            get { return s_bitField.GetValue(this); }
            set
            {
                if (LockedByParent)
                    throw new NotEditableException();

                if (value == null)
                    value = String.Empty;
                if (s_bitField.GetValue(this) != value)
                {
                    using (GetUndoToken(ChannelResources.SetBitFieldUndoToken))
                    {
                        s_bitField.SetValue(this, value);
                        UpdateValue(SourceType);
                        UpdateSourceRequirement();
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="AlarmQualifier.BitField"/> property is changed.
        /// </summary>
        public event EventHandler BitFieldChanged
        {
            add { m_BitFieldChanged += value; }
            remove { m_BitFieldChanged -= value; }
        }

        /// <summary>
        /// The entries list depends on the selected bit field, so it is re-announced here.
        /// </summary>
        private void OnBitFieldChanged(EventArgs e)
        {
            if (m_BitFieldChanged != null)
                m_BitFieldChanged(this, e);

            OnPropertyChanged(s_bitFieldEntriesPropertyChangedArgs);
        }

        #endregion // BitField

        /// <summary>
        /// Zero when there is no source or it does not resolve to a Channel; otherwise it is the
        /// channel's quantity. The source is resolved again on every read.
        /// </summary>
        public Quantity Quantity
        {
            get {

                Quantity quantity = 0;

                if (Source != null)
                {
                    
                    var channel = Setup.ResolveResource(Source) as Channel;
                    if (channel != null)
                    {
                        quantity = channel.Quantity;
                    }
                }

                return quantity;

            }
        }

        // This information cannot be acquired via quantity nor item. This information object is given at time of creation
        private bool m_isMainCondition;
        public bool IsMainCondition { get { return m_isMainCondition; } }

        /// <summary>
        /// Cached result of resolving a ChannelKey source. HookupSource sets it and CleanupSource
        /// clears it, and OnValidate reads it instead of resolving again.
        /// </summary>
        private Channel m_channel;
        /// <summary>
        /// Set only when the resolved object is also a Channel; OnValidate uses it to count bit
        /// fields.
        /// </summary>
        private BitFieldChannel m_bitFieldChannel;

        public IEnumerable<QualifierSourceType> AvailableSourceTypes
        {
            get { return IsMainCondition ? ConditionSourceTypes : QualifierSourceTypes; }
        }

        /// <summary>
        /// Computed on each read: six comparison operands for a plain channel, only Equal for the
        /// other kinds.
        /// </summary>
        public IEnumerable<QualifierOperand> AvailableOperands
        {
            get
            {
                if (SourceType == QualifierSourceType.Channel)
                    return AllOperands;
                else
                    return BitwiseOperands;
            }
        }

        /// <summary>
        /// An iterator, evaluated again on every enumeration. For a system status it lists the
        /// state names; otherwise it lists the entries of the bit field named BitField in the
        /// resolved bit field channel, and nothing if the source is not one. It yields nothing when
        /// Source is null.
        /// </summary>
        public IEnumerable<string> BitFieldEntries
        {
            get
            {
                if (Source != null)
                {
                    // Information of first bit field entry is stored in StringValue if unset
                    var currentBitFieldEntry = StringValue;
                    // Set when the current StringValue is among the listed names. Otherwise, for
                    // non-channel sources, the stale value is appended last so the selection stays
                    // displayable. Example: states [Idle, Run] with StringValue Stop yields Idle,
                    // Run, Stop.
                    var existsCurrentValue = false;

                    if (SourceType == QualifierSourceType.SystemStatus)
                    {
                        var theSystemStatus = Setup.ResolveResource(Source) as SystemStatus;
                        if (theSystemStatus != null)
                        {
                            foreach (var theSystemState in theSystemStatus.States)
                            {
                                if (currentBitFieldEntry == theSystemState.Name)
                                    existsCurrentValue = true;

                                yield return theSystemState.Name;
                            }
                        }
                    }
                    else // BitFieldChannel
                    {
                        DordaVio.Toolset.Setups.Channels.BitFieldChannel bitFieldChannel = Setup.ResolveResource(Source) as DordaVio.Toolset.Setups.Channels.BitFieldChannel;
                        if ( bitFieldChannel != null )
                        {
                            // Entries of every bit field with the selected name are listed, so a
                            // selection that matches no bit field yields none.
                            foreach (var bitField in bitFieldChannel.BitFields.Where(bitField => bitField.Name == BitField))
                            {
                                foreach (var entry in bitField.Entries)
                                {
                                    if (currentBitFieldEntry == entry.Name)
                                        existsCurrentValue = true;

                                    yield return entry.Name;
                                }
                            }
                        }

                    }

                    // To support clearing of a BitField selection, we first provide information that no BitField has been selected
                    // and then the name of the first BitFieldEntry
                    // If we don't make this distinction we will always trigger current selected value to first bit field entry
                    if ((SourceType != QualifierSourceType.Channel) && !existsCurrentValue && !String.IsNullOrEmpty(currentBitFieldEntry))
                        yield return currentBitFieldEntry;
                }
            }
        }

        /// <summary>
        /// Lists only for a bit field channel source: the names of its bit fields, with the current
        /// BitField appended if it is not among them and not empty. Example: fields [Mode] with
        /// BitField Legacy yields Mode, Legacy.
        /// </summary>
        public IEnumerable<string> BitFields
        {
            get
            {
                if (Source != null && SourceType == QualifierSourceType.BitFieldChannel)
                {
                    var currentBitField = BitField;
                    var existsCurrentBitField = false;

                    var bitFieldChannel = Setup.ResolveResource(Source) as DordaVio.Toolset.Setups.Channels.BitFieldChannel;
                    if (bitFieldChannel != null)
                    {
                        foreach (var bitField in bitFieldChannel.BitFields)
                        {
                            if (currentBitField == bitField.Name)
                                existsCurrentBitField = true;

                            yield return bitField.Name;
                        }
                    }

                    // Keep the current bit field selectable even if the channel does not define it
                    if (!existsCurrentBitField && !String.IsNullOrEmpty(currentBitField))
                        yield return currentBitField;
                }
            }
        }

        private string m_userUnit;
        /// <summary>
        /// Gets the unit of the channel source, if available; <see cref="String.Empty"/> otherwise.
        /// </summary>
        public string UserUnit
        {
            get { return m_userUnit; }
            private set
            {
                // Raises the UserUnit change only on an actual change; UpdateValue copies the
                // value from the resolved channel.
                if (m_userUnit != value)
                {
                    m_userUnit = value;
                    OnPropertyChanged(s_userUnitEventArgs);
                }
            }
        }

        /// <summary>
        /// Rebuilds both hidden requirements from the current Source, SourceType, BitField and
        /// StringValue. Handlers are detached from the old requirement objects first, so a replaced
        /// requirement no longer announces Source changes; the local variables are then reused for
        /// the new objects.
        /// </summary>
        private void UpdateSourceRequirement()
        {
            var formerSourceRequirement = s_sourceRequirement.GetValue(this);
            if (formerSourceRequirement != null)
            {
                formerSourceRequirement.ErrorsChanged -= requirement_ErrorsChanged;
                formerSourceRequirement = null;
            }

            var formerFieldRequirement = s_bitFieldRequirement.GetValue(this);
            if (formerFieldRequirement != null)
            {
                formerFieldRequirement.ErrorsChanged -= bitFieldRequirement_ErrorsChanged;
                formerFieldRequirement = null;
            }

            if (Source != null)
            {
                switch (SourceType)
                {
                    case QualifierSourceType.Channel:
                        // A channel source prefers a rate of 10 without turning a missed rate into
                        // an error.
                        formerSourceRequirement = new ChannelRequirement(KeyValidation.None, FixedRequirements.None)
                        {
                            PreferredRateConstraintApplies = true,
                            PreferredRate = 10,
                            GiveErrorIfFailToMeetPreferredRate = false,
                            Key = Source as ChannelKey
                        };
                        break;
                    // A bit field channel gets two requirements, one for the channel and one for
                    // the selected bit field and entry, each with its own handler.
                    case QualifierSourceType.BitFieldChannel:
                        formerSourceRequirement = new BitFieldChannelRequirement(KeyValidation.None, FixedRequirements.None) { Key = Source as ChannelKey };
                        formerFieldRequirement = new Channels.BitFieldEntryRequirement(KeyValidation.None, FixedRequirements.None)
                                                        {
                                                            Key = Source as ChannelKey,
                                                            BitField = BitField,
                                                            BitFieldEntry = StringValue
                                                        };
                        formerFieldRequirement.ErrorsChanged += bitFieldRequirement_ErrorsChanged;
                        break;
                    // A system status requirement carries StringValue as the required state.
                    case QualifierSourceType.SystemStatus:
                        formerSourceRequirement = new SystemStatusRequirement(KeyValidation.None, FixedRequirements.None)
                        {
                            Key = Source as SystemStatusKey,
                            State = StringValue
                        };
                        break;
                }

                if (formerSourceRequirement != null)
                    formerSourceRequirement.ErrorsChanged += requirement_ErrorsChanged;
            }

            // Stored even when null, which drops requirements left over from a previous source or
            // type.
            s_sourceRequirement.SetValue(this, formerSourceRequirement);
            s_bitFieldRequirement.SetValue(this, formerFieldRequirement);
        }

        /// <summary>
        /// Requirement errors are surfaced by announcing a Source change, so bound views query the
        /// Source errors linked in the static constructor again.
        /// </summary>
        private void requirement_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            OnPropertyChanged(s_sourcePropertyChangedArgs);
        }

        private void bitFieldRequirement_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            OnPropertyChanged(s_sourcePropertyChangedArgs);
        }

        /// <summary>
        /// Occurs when the <see cref="StringValue"/> is changed.
        /// </summary>
        public event EventHandler StringValueChanged
        {
            add { m_StringValueChanged += value; }
            remove { m_StringValueChanged -= value; }
        }
        private void OnStringValueChanged(EventArgs eventArgs)
        {
            if (m_StringValueChanged != null)
                m_StringValueChanged(this, eventArgs);
        }

        /// <summary>
        /// Validates the <see cref="AlarmQualifier"/>.
        /// </summary>
        internal void Validate()
        {
            // Gives code elsewhere in the assembly a way to run the protected validation override.
            OnValidate();
        }

        #endregion // Members

        /// <summary>
        /// Reusable PropertyChanged arguments, one per announced property name.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_bitFieldsPropertyChangedArgs = new PropertyChangedEventArgs("BitFields");
        private static readonly PropertyChangedEventArgs s_bitFieldEntriesPropertyChangedArgs = new PropertyChangedEventArgs("BitFieldEntries");
        private static readonly PropertyChangedEventArgs s_availableOperandsPropertyChangedArgs = new PropertyChangedEventArgs("AvailableOperands");
        private static readonly PropertyChangedEventArgs s_sourcePropertyChangedArgs = new PropertyChangedEventArgs("Source");
        private static readonly PropertyChangedEventArgs s_valuePropertyChangedArgs = new PropertyChangedEventArgs("Value");
        private static readonly PropertyChangedEventArgs s_userUnitEventArgs = new PropertyChangedEventArgs("UserUnit");

        #region Private methods

        #region Update properties

        /// <summary>
        /// Runs only after initialization. It converts the key to the class the new type needs and
        /// keeps only its Name: a SystemStatusKey becomes a ChannelKey for Channel or
        /// BitFieldChannel, and a ChannelKey becomes a SystemStatusKey. The key is written through
        /// s_source directly, so the Source setter's inference and hookup do not run.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        private void UpdateSourceFromSourceType()
        {
            if (HasBeenInitialized)
            {
                var source = Source;

                if (source != null)
                {
                    switch (SourceType)
                    {
                        case QualifierSourceType.Channel:
                            // If new type of source is channel, then update qualifier source key if source is not already a channel key
                            if (!(source is ChannelKey))
                                s_source.SetValue(this, new ChannelKey(source.Name));
                            break;
                        case QualifierSourceType.BitFieldChannel:
                            // If new type of source is a bit field channel, then update qualifier source key if source is not already a channel key
                            if (!(source is ChannelKey))
                                s_source.SetValue(this, new ChannelKey(source.Name));
                            break;
                        case QualifierSourceType.SystemStatus:
                            // If new type of source is strategy, then update qualifier source key if source is not already a strategy key
                            if (!(source is SystemStatusKey))
                                s_source.SetValue(this, new SystemStatusKey(source.Name));
                            break;
                        default:
                            throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(QualifierSourceType));
                    }
                }
            }
        }

        /// <summary>
        /// Infers SourceType from the resolved resource. It tests SystemStatus, then
        /// BitFieldChannel, then Channel, and accepts a kind only if AvailableSourceTypes allows
        /// it, so an object passing an earlier test never reaches a later one. When the type
        /// already fits, nothing changes. On a change it follows the SourceType setter's order
        /// without key conversion. Unresolved keys leave the type as it is.
        /// </summary>
        private void UpdateSourceTypeFromSource()
        {
            if (HasBeenInitialized)
            {
                // If the source type would already be the correct type we want to avoid changing the type
                // in case of an ambiguity (that the Source points to both a status channel and a system status)
                if (Source != null)
                {
                    var stat = Setup.ResolveResource(Source);
                    if (stat != null)
                    {
                        // First and most safe: do we have a properly typed object?
                        if (stat is SystemStatus && AvailableSourceTypes.Contains(QualifierSourceType.SystemStatus))
                        {
                            if (SourceType != QualifierSourceType.SystemStatus)
                            {
                                UpdateValue(QualifierSourceType.SystemStatus);

                                s_sourceType.SetValue(this, QualifierSourceType.SystemStatus);

                                UpdateOperandFromSourceType();
                                UpdateSourceRequirement();
                            }
                        }
                        else if (stat is DordaVio.Toolset.Setups.Channels.BitFieldChannel && AvailableSourceTypes.Contains(QualifierSourceType.BitFieldChannel))
                        {
                            if (SourceType != QualifierSourceType.BitFieldChannel)
                            {
                                UpdateValue(QualifierSourceType.BitFieldChannel);
                                s_sourceType.SetValue(this, QualifierSourceType.BitFieldChannel);

                                UpdateOperandFromSourceType();
                                UpdateSourceRequirement();
                            }
                        }
                        else if (stat is Channel && AvailableSourceTypes.Contains(QualifierSourceType.Channel))
                        {
                            if (SourceType == QualifierSourceType.Channel)
                                return;

                            UpdateValue(QualifierSourceType.Channel);
                            s_sourceType.SetValue(this, QualifierSourceType.Channel);

                            UpdateOperandFromSourceType();
                            UpdateSourceRequirement();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Keeps any operand for a plain channel. For the other kinds, anything but Equal or
        /// NotEqual is reset to Equal; for example, GreaterThan on a channel becomes Equal after
        /// switching to a system status.
        /// </summary>
        private void UpdateOperandFromSourceType()
        {
            if (HasBeenInitialized)
            {
                switch (SourceType)
                {
                    case QualifierSourceType.Channel:
                        break;
                    case QualifierSourceType.BitFieldChannel:
                        if (Operand != QualifierOperand.Equal && Operand != QualifierOperand.NotEqual)
                            s_operand.SetValue(this, QualifierOperand.Equal);
                        break;

                    case QualifierSourceType.SystemStatus:
                        if (Operand != QualifierOperand.Equal && Operand != QualifierOperand.NotEqual)
                            s_operand.SetValue(this, QualifierOperand.Equal);
                        break;
                    default:
                        throw new UnexpectedEnumValueException("value", (int)SourceType, typeof(QualifierSourceType));
                }
            }
        }

        /// <summary>
        /// Works out the bit field and string value for the given type and writes both at the end
        /// straight to the smart properties, skipping the setters' requirement rebuild, so callers
        /// rebuild requirements themselves. Before initialization it does nothing, which keeps
        /// constructor defaults and deserialized values.
        /// </summary>
        private void UpdateValue(QualifierSourceType sourceType)
        {
            if (HasBeenInitialized)
            {
                string newBitField = string.Empty;
                string newStringValue = string.Empty;

                switch (sourceType)
                {
                    // For a plain channel, BitField and StringValue both end up empty.
                    case QualifierSourceType.Channel:
                        var quantity = Quantity;
                        if (Value.Quantity != quantity)
                        {
                            Value.Quantity = quantity;
                        }

                        // Update value type of qualifier to match source channels type
                        if (Source != null)
                        {
                            // The key is rebuilt from the name because this can run before
                            // UpdateSourceFromSourceType has converted a system status key.
                            var theChannel = Setup.ResolveResource(new ChannelKey(Source.Name)) as Channel;
                            if (theChannel != null)
                            {
                                // The display unit is looked up only for a non-zero quantity; the
                                // data type conversion and the user unit are applied either way.
                                if (quantity != 0)
                                { 
                                    IChannelDisplayInformation info = MetadataContext.Current.ChannelDatabase.GetInformation(new ChannelIdentifier(theChannel.Name, theChannel.Quantity));
                                    Value.Unit = info.Unit;
                                }
                                
                                // ChangeDataType returns a value object that goes through the
                                // private Value setter, which moves listeners and announces the
                                // change.
                                Value = VariableQuantityValue.ChangeDataType(Value, theChannel.DataType);
                                UserUnit = theChannel.UserUnit;
                            }
                        }
                        break;

                    case QualifierSourceType.BitFieldChannel:
                        if (Source != null)
                        {
                            var theChannel = Setup.ResolveResource(new ChannelKey(Source.Name)) as DordaVio.Toolset.Setups.Channels.BitFieldChannel;
                            if (theChannel != null)
                            {
                                // The current BitField is kept only if the channel has a field of
                                // that name. StringValue is then kept if that field has such an
                                // entry, otherwise the field's first entry or empty is used.
                                // Example: BitField Mode with entries [Off, On] and StringValue
                                // Fault gives Off. An unknown field name empties both.
                                newBitField = BitField;
                                var bitField = theChannel.BitFields.FirstOrDefault(item => item.Name == newBitField);
                                // Keep the current bit field entry if it is valid for the selected bit field
                                if (bitField != null)
                                {
                                    newStringValue = StringValue;
                                    if (!bitField.Entries.Any(entry => entry.Name == newStringValue))
                                    {
                                        // Select default
                                        var defaultBitFieldEntry = bitField.Entries.FirstOrDefault();
                                        newStringValue = defaultBitFieldEntry != null ? defaultBitFieldEntry.Name : String.Empty;
                                    }
                                }
                            }
                        }

                        break;

                    case QualifierSourceType.SystemStatus:
                        if (Source != null)
                        {
                            var theStrategy = Setup.ResolveResource(new SystemStatusKey(Source.Name)) as SystemStatus;
                            if (theStrategy != null)
                            {
                                // System states follow the same rule: keep StringValue if the
                                // status defines it, otherwise take its first state or empty,
                                // while BitField is cleared.
                                newStringValue = StringValue;
                                if (!theStrategy.States.Any(state => state.Name == newStringValue))
                                {
                                    // If the current string value is not a string in this strategy, then use first string in strategy
                                    var firstSystemState = theStrategy.States.FirstOrDefault();
                                    newStringValue = firstSystemState != null ? firstSystemState.Name : String.Empty;
                                }
                            }
                        }

                        break;

                        default:
                        throw new UnexpectedEnumValueException("sourceType", (int)sourceType, typeof(QualifierSourceType));
                }

                // Sources that do not resolve reach this point with both values still empty.
                s_bitField.SetValue(this, newBitField);
                s_stringValue.SetValue(this, newStringValue);
            }
        }

        #endregion Update properties

        #region Hook events

        /// <summary>
        /// After initialization, the next ResourcesChanged event of the setup triggers
        /// HookupSource.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            Setup.ResourcesChanged += SetupOnResourcesChanged;
        }

        private void SetupOnResourcesChanged(object sender, ResourcesChangedEventArgs resourcesChangedEventArgs)
        {
            // The handler removes itself first, so it runs once; later source changes rely on the
            // Source setter calling HookupSource.
            Setup.ResourcesChanged -= SetupOnResourcesChanged;
            HookupSource();
        }

        /// <summary>
        /// Quantity and user unit changes on the source channel re-run UpdateValue for the current
        /// type, refreshing value type, unit and UserUnit.
        /// </summary>
        private void m_channel_PropertyChanged(object sender, EventArgs e)
        {
            UpdateValue(SourceType);
        }

        private void m_bitFieldChannel_BitFields_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Adding or removing bit fields only triggers revalidation, so the multiple-field
            // warning in OnValidate is evaluated again.
            Setup.Revalidate(this);
        }

        /// <summary>
        /// CleanupSource runs first so a repeated call leaves no handlers on the previous channel.
        /// Only ChannelKey sources are resolved, so system status sources leave both caches null.
        /// </summary>
        private void HookupSource()
        {
            CleanupSource();

            if (HasBeenInitialized)
            {
                var key = Source as ChannelKey;
                var stat = key != null ? Setup.ResolveResource(key) : null;
                if (stat != null)
                {
                    m_channel = stat as Channel;
                    if (m_channel != null)
                    {
                        m_channel.QuantityChanged += m_channel_PropertyChanged;
                        m_channel.UserUnitChanged += m_channel_PropertyChanged;

                        m_bitFieldChannel = stat as BitFieldChannel;
                        if (m_bitFieldChannel != null && m_bitFieldChannel.BitFields != null)
                        {
                            m_bitFieldChannel.BitFields.CollectionChanged += m_bitFieldChannel_BitFields_CollectionChanged;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Detaches each handler HookupSource attached and clears both caches; when nothing is
        /// hooked it does nothing.
        /// </summary>
        private void CleanupSource()
        {
            if (m_channel != null)
            {
                m_channel.QuantityChanged -= m_channel_PropertyChanged;
                m_channel.UserUnitChanged -= m_channel_PropertyChanged;

                m_channel = null;
            }

            if (m_bitFieldChannel != null)
            {
                if (m_bitFieldChannel.BitFields != null)
                {
                    m_bitFieldChannel.BitFields.CollectionChanged -= m_bitFieldChannel_BitFields_CollectionChanged;
                }
                m_bitFieldChannel = null;
            }
        }

        #endregion // Hook events

        #endregion // Private methods

        #region Private classes

        /// <summary>
        /// Persistence for the Source property. Write stores a presence flag and, if set, the key's
        /// own Persist output; Read builds the matching key class from the owner's SourceType, so
        /// SourceType must be read first. Equality uses ResourceKeyComparer.
        /// </summary>
        private sealed class SourceKeyData : PersistedSmartPropertyData<AlarmQualifier, ResourceKey>
        {
            public SourceKeyData(Func<AlarmQualifier, QualifierSourceType> sourceType, Action<AlarmQualifier, ResourceKey> notify) : base(notify)
            {
                if (notify == null)
                    throw new ArgumentNullException("notify");

                m_sourceType = sourceType;
            }

            protected override void Read(SmartProperty<ResourceKey, AlarmQualifier> property, AlarmQualifier parent, System.IO.BinaryReader reader)
            {
                if (reader == null)
                    throw new ArgumentNullException("reader");
                if (property == null)
                    throw new ArgumentNullException("property");

                ResourceKey ret;
                if (reader.ReadBoolean())
                {
                    // Channel and BitFieldChannel both read a ChannelKey; a false flag gives a
                    // null source.
                    switch (m_sourceType(parent))
                    {
                        case QualifierSourceType.Channel:
                            ret = new ChannelKey(reader);
                            break;
                        case QualifierSourceType.BitFieldChannel:
                            ret = new ChannelKey(reader);
                            break;
                        case QualifierSourceType.SystemStatus:
                            ret = new SystemStatusKey(reader);
                            break;
                        default:
                            throw new UnexpectedEnumValueException("SourceType", (int)m_sourceType(parent), typeof(QualifierSourceType));
                    }
                }
                else
                    ret = null;

                property.SetValue(parent, ret);
            }

            protected override void Write(System.IO.BinaryWriter writer, ResourceKey data)
            {
                if (writer == null)
                    throw new ArgumentNullException("writer");

                if (data != null)
                {
                    writer.Write(true);
                    data.Persist(writer);
                }
                else
                    writer.Write(false);
            }

            protected override IEqualityComparer<ResourceKey> EqualityComparer
            {
                get { return ResourceKeyComparer<ResourceKey>.Default; }
            }

            private readonly Func<AlarmQualifier, QualifierSourceType> m_sourceType;
        }

        #endregion // Private classes
    }
}
