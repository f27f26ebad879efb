/*
 * Holds the settings of an analog voltage input that is built as a virtual input, and turns them
 * into an input object plus the requirement objects that refer to it. Settings live in static
 * SmartProperty slots, which the static constructor creates once. Public setters check editability
 * and write the slot. Where a value shapes the input, the setter also calls CreateInput inside an
 * undo token. CreateInput alone rebuilds the input and re-keys the requirements, and it also runs
 * after deserialization, after initialization and from the base preview hooks. Serialize and
 * Deserialize share one versioned field order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;
using Research = DordaVio;

namespace DordaVio.Toolset.Setups.Streams
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class DecodeAnalogVoltageInputContent : AnalogVoltageInputContent
    {
        /// <summary>
        /// Serialize always writes this version. Deserialize accepts this version and any older
        /// one, and throws on anything higher.
        /// </summary>
        private const int s_currentVersion = 3;

        /// <summary>
        /// These slots are static but hold a value per instance. Slots made with CreateProperty
        /// back a public property and are read and written by the serializer. Slots made with
        /// CreateHiddenProperty hold the generated input and its requirement objects.
        /// </summary>
        private static readonly SmartProperty<string, DecodeAnalogVoltageInputContent> s_name;
        private static readonly SmartProperty<double, DecodeAnalogVoltageInputContent> s_default;
        private static readonly SmartProperty<TimeoutBehavior, DecodeAnalogVoltageInputContent> s_timeoutBehavior;
        private static readonly SmartProperty<AnalogVoltageInput, DecodeAnalogVoltageInputContent> s_input;
        private static readonly SmartProperty<AnalogInputRequirement, DecodeAnalogVoltageInputContent> s_inputRequirement;
        private static readonly SmartProperty<AnalogVoltageInputRequirement, DecodeAnalogVoltageInputContent> s_voltageInputRequirement;
        private static readonly SmartProperty<CoreFunctionalityRequirement, DecodeAnalogVoltageInputContent> s_virtualInputFunctionalityRequirement;
        private static readonly SmartProperty<DataType, DecodeAnalogVoltageInputContent> s_scaledDataType;
        private static readonly SmartProperty<ChannelRequirement, DecodeAnalogVoltageInputContent> s_rawVoltageValueRequirement;
        private static readonly SmartProperty<bool, DecodeAnalogVoltageInputContent> s_isProtected;

        /// <summary>
        /// The owning stream, found in OnInitialized. OnValidate reads its IsProtected and Name.
        /// </summary>
        private IOStream m_stream;

        static DecodeAnalogVoltageInputContent()
        {
            // Create the basic properties.
            ParameterExpression contentParam = Expression.Parameter(typeof(DecodeAnalogVoltageInputContent), "content");
            // Each public property is described by a lambda content => content.X, built from the
            // reflected parameterless property. It is paired with a data handler whose callback
            // raises the matching change event.
            Expression<Func<DecodeAnalogVoltageInputContent, string>> nameExpr = Expression.Lambda<Func<DecodeAnalogVoltageInputContent, string>>(Expression.Property(contentParam, typeof(DecodeAnalogVoltageInputContent).GetProperty("Name", new Type[] { })), contentParam);
            s_name = CreateProperty(nameExpr, new PersistedStringData<DecodeAnalogVoltageInputContent>(delegate(DecodeAnalogVoltageInputContent content, string newName)
            {
                content.OnNameChanged(EventArgs.Empty);
            }));
            ParameterExpression defaultParam = Expression.Parameter(typeof(DecodeAnalogVoltageInputContent), "content");
            Expression<Func<DecodeAnalogVoltageInputContent, double>> defaultExpr = Expression.Lambda<Func<DecodeAnalogVoltageInputContent, double>>(Expression.Property(defaultParam, typeof(DecodeAnalogVoltageInputContent).GetProperty("Default", new Type[] { })), defaultParam);
            s_default = CreateProperty(defaultExpr, new PersistedDoubleData<DecodeAnalogVoltageInputContent>(delegate(DecodeAnalogVoltageInputContent content, double defaultValue)
            {
                content.OnDefaultChanged(EventArgs.Empty);
            }));
            ParameterExpression timeoutBehaviorParam = Expression.Parameter(typeof(DecodeAnalogVoltageInputContent), "content");
            Expression<Func<DecodeAnalogVoltageInputContent, TimeoutBehavior>> timeoutBehaviorExpr = Expression.Lambda<Func<DecodeAnalogVoltageInputContent, TimeoutBehavior>>(Expression.Property(timeoutBehaviorParam, typeof(DecodeAnalogVoltageInputContent).GetProperty("TimeoutBehavior", new Type[] { })), timeoutBehaviorParam);
            s_timeoutBehavior = CreateProperty(timeoutBehaviorExpr, new EnumData<DecodeAnalogVoltageInputContent, TimeoutBehavior>(delegate(DecodeAnalogVoltageInputContent content, TimeoutBehavior behavior)
            {
                content.OnTimeoutBehaviorChanged(EventArgs.Empty);
            }));
            // Hidden slots have no public property. CreateInput keeps the input and the
            // requirements' keys in them up to date.
            s_input = CreateHiddenProperty(new SetupElementData<DecodeAnalogVoltageInputContent, AnalogVoltageInput>());
            s_inputRequirement = CreateHiddenProperty(new SmartPropertyData<DecodeAnalogVoltageInputContent, AnalogInputRequirement>());
            s_voltageInputRequirement = CreateHiddenProperty(new SmartPropertyData<DecodeAnalogVoltageInputContent, AnalogVoltageInputRequirement>());
            s_virtualInputFunctionalityRequirement = CreateHiddenProperty(new SmartPropertyData<DecodeAnalogVoltageInputContent, CoreFunctionalityRequirement>());
            ParameterExpression scaledDataTypeParam = Expression.Parameter(typeof(DecodeAnalogVoltageInputContent), "content");
            Expression<Func<DecodeAnalogVoltageInputContent, DataType>> scaledDataTypeExpr = Expression.Lambda<Func<DecodeAnalogVoltageInputContent, DataType>>(Expression.Property(scaledDataTypeParam, typeof(DecodeAnalogVoltageInputContent).GetProperty("ScaledDataType", new Type[] { })), scaledDataTypeParam);
            s_scaledDataType = CreateProperty(scaledDataTypeExpr, new EnumData<DecodeAnalogVoltageInputContent, DataType>(delegate(DecodeAnalogVoltageInputContent content, DataType scaledDataType)
            {
                content.OnScaledDataTypeChanged(EventArgs.Empty);
            }));
            s_rawVoltageValueRequirement = CreateHiddenProperty(new SmartPropertyData<DecodeAnalogVoltageInputContent, ChannelRequirement>());
            ParameterExpression isProtectedParam = Expression.Parameter(typeof(DecodeAnalogVoltageInputContent), "content");
            Expression<Func<DecodeAnalogVoltageInputContent, bool>> isProtectedExpr = Expression.Lambda<Func<DecodeAnalogVoltageInputContent, bool>>(Expression.Property(isProtectedParam, typeof(DecodeAnalogVoltageInputContent).GetProperty("IsProtected", new Type[] { })), isProtectedParam);
            s_isProtected = CreateProperty(isProtectedExpr, new PersistedBooleanData<DecodeAnalogVoltageInputContent>(delegate(DecodeAnalogVoltageInputContent content, bool isProtected)
            {
                 content.OnIsProtectedChanged(EventArgs.Empty);
            }));
        }

        /// <summary>
        /// The requirement objects are created only here and are later changed in place.
        /// CreateInput fills in their keys, and UpdateRateRequirements sets the rate bounds.
        /// </summary>
        internal DecodeAnalogVoltageInputContent(bool measuresAreInBits)
            : base(measuresAreInBits)
        {
            // The analog input requirement is non-exclusive. CreateInput sets its termination and
            // termination resistance.
            s_inputRequirement.SetValue(this, new AnalogInputRequirement(IORequirement.ConnectorRequired) { IsExclusive = false });
            s_voltageInputRequirement.SetValue(this, new AnalogVoltageInputRequirement(KeyValidation.WarnWhenMissingAndNotEssential, IORequirement.ConnectorRequired));
            s_rawVoltageValueRequirement.SetValue(this, new ChannelRequirement(KeyValidation.WarnWhenMissingAndNotEssential, IORequirement.ConnectorRequired));
            s_virtualInputFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement { Key = new CoreFunctionalityKey(CoreFunctionality.VirtualAnalogVoltageInputDecodeOverCan) });
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version comes first, so a file from a newer format is rejected before any other
            // field is read.
            int persistedVersion = reader.ReadInt32();
            if (persistedVersion > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            // Base fields precede this class's fields, matching the order in Serialize. Reading in
            // any other order would misalign the stream.
            base.Deserialize(reader);

            s_name.Read(this, reader);
            s_timeoutBehavior.Read(this, reader);
            s_default.Read(this, reader);
            // Version 1 holds no data type, so it falls back to F32. Version 2 adds the data type.
            // Version 3 also adds IsProtected. When the version is below 3, IsProtected keeps
            // whatever value it already had.
            if (persistedVersion > 1) {
                s_scaledDataType.Read(this, reader);
                if (persistedVersion > 2) {
                    s_isProtected.Read(this, reader);
                }
            }
            else {
                s_scaledDataType.SetValue(this, DataType.F32);
            }

            // The input is rebuilt from the values just read. Before initialization, CreateInput
            // only clears the input and the keys.
            CreateInput();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Every field is written under the current version, so data written here is read back
            // through the version-3 branch of Deserialize.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_name.Write(this, writer);
            s_timeoutBehavior.Write(this, writer);
            s_default.Write(this, writer);
            s_scaledDataType.Write(this, writer);
            s_isProtected.Write(this, writer);
        }

        public InputKey Input { get; private set; }

        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public string Name
        {
            get
            {
                return s_name.GetValue(this);
            }
            set
            {
                // Unlike the other setters, Name is guarded by LockedByParent rather than by
                // IsEditable.
                if (LockedByParent)
                    throw new NotEditableException();

                // Setting an equal name does nothing, so no undo token is opened. Otherwise the
                // write and the rebuild both happen inside one undo token scope.
                if (s_name.GetValue(this) != value) {
                    using (GetUndoToken(StreamsResources.SetNameUndoToken)) {
                        s_name.SetValue(this, value);
                        // The input, its key and the raw channel key are all derived from Name, so
                        // they must be rebuilt.
                        CreateInput();
                    }
                }
            }
        }

        public event EventHandler NameChanged;

        /// <summary>
        /// This runs from the s_name callback. Base handlers run before the NameChanged
        /// subscribers.
        /// </summary>
        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);

            if (NameChanged != null)
                NameChanged(this, e);
        }

        public DataType ScaledDataType
        {
            get
            {
                return s_scaledDataType.GetValue(this);
            }
            set
            {
                // The scaled data type becomes the input's data type, so a changed value triggers
                // a rebuild under an undo token.
                if (IsEditable) {
                    if (s_scaledDataType.GetValue(this) != value) {
                        using (GetUndoToken(StreamsResources.SetScaledDataTypeUndoToken)) {
                            s_scaledDataType.SetValue(this, value);
                            CreateInput();
                        }
                    }
                }
                else
                    throw new NotEditableException();
            }
        }

        public event EventHandler ScaledDataTypeChanged;

        private void OnScaledDataTypeChanged(EventArgs e) {
            if (ScaledDataTypeChanged != null)
                ScaledDataTypeChanged(this, e);
        }

        public TimeoutBehavior TimeoutBehavior
        {
            get
            {
                return s_timeoutBehavior.GetValue(this);
            }
            set
            {
                // CreateInput does not read TimeoutBehavior, so the value is only written: no
                // comparison, no undo token and no rebuild.
                if(!IsEditable)
                    throw new NotEditableException();

                s_timeoutBehavior.SetValue(this, value);
            }
        }

        public event EventHandler TimeoutBehaviorChanged;

        private void OnTimeoutBehaviorChanged(EventArgs e)
        {
            if (TimeoutBehaviorChanged != null)
                TimeoutBehaviorChanged(this, e);
        }

        public double Default
        {
            get { return s_default.GetValue(this); }
            set
            {
                // Default does not feed the input either. Its range and integrality are checked
                // only in OnValidate.
                if (!IsEditable)
                    throw new NotEditableException();

                s_default.SetValue(this, value);
            }
        }

        public event EventHandler DefaultChanged;

        private void OnDefaultChanged(EventArgs e)
        {
            if (DefaultChanged != null)
                DefaultChanged(this, e);
        }

        public bool IsProtected {
            get {
                return s_isProtected.GetValue(this);
            }
            set {
                if (!IsEditable)
                    throw new NotEditableException();

                // IsProtected is passed into the generated input, so a change rebuilds it.
                if (s_isProtected.GetValue(this) != value) {
                    using (GetUndoToken(StreamsResources.SetIsProtectedUndoToken)) {
                        s_isProtected.SetValue(this, value);
                        CreateInput();
                    }
                }
            }
        }

        public event EventHandler IsProtectedChanged;

        private void OnIsProtectedChanged(EventArgs e) {
            if (IsProtectedChanged != null)
                IsProtectedChanged(this, e);
        }

        /// <summary>
        /// Each of these preview hooks calls the base first and then rebuilds the input.
        /// CreateInput reads Termination, TerminationResistance, Unit, Gain, Offset, SensorType and
        /// DataType from the base.
        /// </summary>
        protected override void OnPreviewIsEditableChanged()
        {
            base.OnPreviewIsEditableChanged();

            CreateInput();
        }

        protected override void OnPreviewDataTypeChanged()
        {
            base.OnPreviewDataTypeChanged();

            CreateInput();
        }

        protected override void OnPreviewUnitChanged()
        {
            base.OnPreviewUnitChanged();

            CreateInput();
        }

        protected override void OnPreviewGainChanged()
        {
            base.OnPreviewGainChanged();

            CreateInput();
        }

        protected override void OnPreviewOffsetChanged()
        {
            base.OnPreviewOffsetChanged();

            CreateInput();
        }

        protected override void OnPreviewTerminationChanged()
        {
            base.OnPreviewTerminationChanged();

            CreateInput();
        }

        protected override void OnPreviewTerminationResistanceChanged()
        {
            base.OnPreviewTerminationResistanceChanged();

            CreateInput();
        }

        protected override void OnPreviewLengthChanged()
        {
            base.OnPreviewLengthChanged();

            CreateInput();
        }

        protected override void OnPreviewSensorTypeChanged()
        {
            base.OnPreviewSensorTypeChanged();

            CreateInput();
        }

        /// <summary>
        /// A rate change adjusts only the requirement's bounds. The input itself is not rebuilt.
        /// </summary>
        protected override void OnPreviewRateChanged(int newRate)
        {
            UpdateRateRequirements(newRate);
        }

        private void UpdateRateRequirements(int newRate)
        {
            AnalogInputRequirement inputRequirement = s_inputRequirement.GetValue(this);

            // The input rate must match the requested rate.
            inputRequirement.MaximumRate = newRate;
            // With equal minimum and maximum, only that exact rate satisfies the requirement. For
            // example, a newRate of 100 gives bounds of 100 to 100.
            inputRequirement.MinimumRate = newRate;
        }

        protected override void OnValidate()
        {
            // Old results for these three properties are cleared first, so errors from an earlier
            // pass do not linger once they are fixed.
            ClearErrorsForProperty(s_name);
            ClearErrorsForProperty(s_default);
            ClearErrorsForProperty(s_isProtected);

            base.OnValidate();

            if (String.IsNullOrEmpty(Name))
                AddErrorForProperty(s_name, new ValidationResult(this, StreamsResources.AnalogVoltageInputMustBeNamed, ValidationSeverity.Error));

            // The scaled data type decides whether Default must fit Int32 or UInt32.
            bool isSigned = ScaledDataType.IsSigned();

            // A negative default on an unsigned type gets only this error, and the range checks
            // are skipped.
            if (!isSigned && Default < 0.0)
                AddErrorForProperty(s_default, new ValidationResult(this, StreamsResources.DefaultIsNegativeForUnsignedChannel, ValidationSeverity.Error));
            else {
                long maximumValue;
                long minimumValue;
                if (isSigned) {
                    maximumValue = Int32.MaxValue;
                    minimumValue = Int32.MinValue;
                }
                else {
                    minimumValue = 0;
                    maximumValue = UInt32.MaxValue;
                }
                // The range checks run before the casts below, so those casts only ever see values
                // that fit. For example, an unsigned default of 5e9 exceeds 4294967295 and is
                // reported as too large.
                if (Default > maximumValue)
                    AddErrorForProperty(s_default, new ValidationResult(this, StreamsResources.DefaultValueTooLarge, ValidationSeverity.Error));
                else if (Default < minimumValue)
                    AddErrorForProperty(s_default, new ValidationResult(this, StreamsResources.DefaultValueTooSmall, ValidationSeverity.Error));
                else if ((isSigned && (int)Default != Default) || (!isSigned && (uint)Default != Default))
                    AddErrorForProperty(s_default, new ValidationResult(this, StreamsResources.DefaultValueIsNotAnInteger, ValidationSeverity.Error));
            }

            // A protected channel is an error inside an unprotected stream. The message names both
            // the channel and the stream.
            if (IsProtected && !m_stream.IsProtected) {
                string errorMessage = String.Format(CultureInfo.CurrentCulture, StreamsResources.Error_ProtectedChannelInUnprotectedStream, Name, m_stream.Name);
                AddErrorForProperty(s_isProtected, new ValidationResult(this, errorMessage, ValidationSeverity.Error));
            }
        }
        
        private void CreateInput()
        {
            // These stay null when the object is not initialized or has no name. The null values
            // are then stored, which clears any earlier input and keys.
            AnalogVoltageInput input = null;
            InputKey inputKey = null;
            ChannelKey channelKey = null;

            if (HasBeenInitialized && !String.IsNullOrEmpty(Name)) {
                List<AnalogIOTermination> terminations = new List<AnalogIOTermination> { Termination };
                // Only the resistance matching the active termination is passed. For example,
                // PullDown with 10000 gives a pull-up of 0 and a pull-down of 10000.
                int pullUpResistance = Termination == AnalogIOTermination.PullUp ? TerminationResistance : 0;
                int pullDownResistance = Termination == AnalogIOTermination.PullDown ? TerminationResistance : 0;

                // The unit's conversion is folded into the base scaling: (raw*Gain+Offset)*g+o =
                // raw*(Gain*g) + (Offset*g+o). For example, with g=2, o=1, Gain=3 and Offset=4,
                // this gives a gain of 6 and an offset of 9.
                double gainConversion = UnitsDatabase.Instance.Gain(Research.Quantity.Voltage, Unit);
                double offsetConversion = UnitsDatabase.Instance.Offset(Research.Quantity.Voltage, Unit);

                List<AnalogVoltageSensorType> sensorTypes = new List<AnalogVoltageSensorType> { SensorType };

                // Using the IO MaximumRate is bit of a hack, but we're exposing the transmission update rate of the sender, not the
                // CAN transmission rate.
                input = new AnalogVoltageInput(Name, 1, IORequirement.MaximumAllowedRate, pullUpResistance, pullDownResistance, terminations,
                                               ScaledDataType, DataType, Gain*gainConversion,
                                               Offset*gainConversion + offsetConversion, sensorTypes, IsProtected);
                inputKey = new InputKey(Name);
                // The raw-value requirement is keyed by the name of the new input's
                // RawVoltageValue channel, not by Name.
                channelKey = new ChannelKey(input.RawVoltageValue.Name);
            }

            // The input is always stored, even when null, so an unnamed or uninitialized object
            // holds no stale input.
            s_input.SetValue(this, input);

            // The requirement objects are updated in place because the constructor created them
            // and no other code replaces them.
            AnalogInputRequirement inputRequirement = s_inputRequirement.GetValue(this);
            inputRequirement.Key = inputKey;
            inputRequirement.Termination = Termination;
            inputRequirement.TerminationResistance = TerminationResistance;

            s_voltageInputRequirement.GetValue(this).Key = inputKey;
            s_rawVoltageValueRequirement.GetValue(this).Key = channelKey;

            // Input mirrors the key given to the requirements, and is null when there is no input.
            Input = inputKey;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // First throws if no IOStream is among the ancestors. m_stream must be set before
            // OnValidate reads it.
            m_stream = GetAncestors(false).OfType<IOStream>().First();
            CreateInput();
        }

        /// <summary>
        /// This returns the user-set Name.
        /// </summary>
        protected override string GetName()
        {
            return Name;
        }

        protected override string GetUriTypeName()
        {
            return "Analog Voltage Input";
        }

        /// <summary>
        /// This nested type shadows the IO AnalogVoltageInput inside this class, which is why
        /// Categories uses the global-qualified name. It takes its connector description from the
        /// resources and adds the virtual and protected flags.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
        private class AnalogVoltageInput : Toolset.Setups.IO.AnalogVoltageInput
        {
            readonly bool m_isProtected;

            public AnalogVoltageInput(string name, int minRate, int maxRate, int pullUpResistance, int pullDownResistance, IList<AnalogIOTermination> terminations, DataType dataType, DataType rawDataType, double normalizationGain, double normalizationOffset, IList<AnalogVoltageSensorType> sensorTypes, bool isProtected)
                : base(name, StreamsResources.VirtualAnalogVoltageInputConnectorDescription, minRate, maxRate, pullUpResistance, pullDownResistance, terminations, dataType, rawDataType, normalizationGain, normalizationOffset, sensorTypes)
            {
                m_isProtected = isProtected;
            }

            public override IEnumerable<Guid> Categories
            {
                // It reports the category of the base IO type, so it is grouped with ordinary
                // analog voltage inputs.
                get { yield return CategoryFromType(typeof(global::DordaVio.Toolset.Setups.IO.AnalogVoltageInput)); }
            }

            public override bool IsVirtual
            {
                // The input is always reported as virtual, whatever settings built it.
                get { return true; }
            }

            public override bool IsProtected {
                get { return m_isProtected; }
            }
        }
    }
}
