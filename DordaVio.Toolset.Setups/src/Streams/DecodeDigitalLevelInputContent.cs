namespace DordaVio.Toolset.Setups.Streams
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using DordaVio.Toolset.Setups.IO;

    /// <summary>
    /// Represents a content that defines a digital level input that is decoded over
    /// a CAN packet.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class DecodeDigitalLevelInputContent : DigitalLevelInputContent
    {
        /// <summary>
        /// The current version of the <see cref="DecodeDigitalLevelInputContent"/> class for persistence.
        /// </summary>
        private const int s_currentVersion = 2;

        /// <summary>
        /// Initialized a new <see cref="DecodeDigitalLevelInputContent"/> instance.
        /// </summary>
        /// <param name="measuresAreInBits"><c>true</c> if measures are in bits, <c>false</c> if measures are in bytes.</param>
        internal DecodeDigitalLevelInputContent(bool measuresAreInBits)
            : base(measuresAreInBits)
        {
            // All three requirements exist before any CreateInput call, because CreateInput
            // assigns Key on them without a null check.
            s_inputRequirement.SetValue(
                this,
                new DigitalInputRequirement(FixedRequirements.None) { IsExclusive = false });
            s_levelInputRequirement.SetValue(
                this,
                new DigitalLevelInputRequirement(KeyValidation.None, FixedRequirements.None));
            s_virtualInputFunctionalityRequirement.SetValue(
                this,
                new CoreFunctionalityRequirement { Key = new CoreFunctionalityKey(CoreFunctionality.VirtualDigitalLevelInputDecodeOverCan) });
        }

        /// <summary>
        /// Called when the element is being deserialized.
        /// </summary>
        /// <param name="reader">The <see cref="BinaryReader"/> used to read the serialized data.</param>
        /// <exception cref="IOException">The stored settings version is higher than supported by this build.</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Version 2 added IsProtected. A version 1 stream leaves IsProtected at the value it
            // already holds. The read order must match Serialize.
            var version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            s_name.Read(this, reader);
            s_timeoutBehavior.Read(this, reader);
            s_default.Read(this, reader);
            if (version > 1)
            {
                s_isProtected.Read(this, reader);
            }

            // The input is rebuilt only after every field is read, so it reflects the loaded name,
            // data type and protection flag.
            CreateInput();
        }

        /// <summary>
        /// Called when the element is being serialized.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter"/> used to serialize the data.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // This always writes version 2, including the protection flag. Deserialize reads
            // fields in this same order.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_name.Write(this, writer);
            s_timeoutBehavior.Write(this, writer);
            s_default.Write(this, writer);
            s_isProtected.Write(this, writer);
        }

        /// <summary>
        /// This <see cref="SmartProperty{TValue}"/> keeps track of the <see cref="Name"/> property.
        /// </summary>
        private static readonly SmartProperty<string, DecodeDigitalLevelInputContent> s_name = CreateProperty(
            content => content.Name,
            new PersistedStringData<DecodeDigitalLevelInputContent>(
                (content, newName) => content.OnNameChanged(EventArgs.Empty)));

        /// <summary>
        /// This <see cref="SmartProperty{TValue}"/> keeps track of the <see cref="Default"/> property.
        /// </summary>
        private static readonly SmartProperty<double, DecodeDigitalLevelInputContent> s_default = CreateProperty(
            content => content.Default,
            new PersistedDoubleData<DecodeDigitalLevelInputContent>(
                (content, defaultValue) => content.OnDefaultChanged(EventArgs.Empty)));

        /// <summary>
        /// This <see cref="SmartProperty{TValue}"/> keeps track of the <see cref="TimeoutBehavior"/> property.
        /// </summary>
        private static readonly SmartProperty<TimeoutBehavior, DecodeDigitalLevelInputContent> s_timeoutBehavior = CreateProperty(
            content => content.TimeoutBehavior,
            new EnumData<DecodeDigitalLevelInputContent, TimeoutBehavior>(
                (content, behavior) => content.OnTimeoutBehaviorChanged(EventArgs.Empty)));

        /// <summary>
        /// This <see cref="SmartProperty{TValue}"/> keeps track of the <see cref="DigitalLevelInput"/> property.
        /// </summary>
        private static readonly SmartProperty<DigitalLevelInput, DecodeDigitalLevelInputContent> s_input = CreateHiddenProperty(
            new SetupElementData<DecodeDigitalLevelInputContent, DigitalLevelInput>());

        /// <summary>
        /// This <see cref="SmartProperty{TValue}"/> keeps track of the <see cref="DigitalInputRequirement"/> property.
        /// </summary>
        private static readonly SmartProperty<DigitalInputRequirement, DecodeDigitalLevelInputContent> s_inputRequirement = CreateHiddenProperty(
            new SmartPropertyData<DecodeDigitalLevelInputContent, DigitalInputRequirement>());

        /// <summary>
        /// This <see cref="SmartProperty{TValue}"/> keeps track of the <see cref="DigitalLevelInputRequirement"/> property.
        /// </summary>
        private static readonly SmartProperty<DigitalLevelInputRequirement, DecodeDigitalLevelInputContent> s_levelInputRequirement = CreateHiddenProperty(
            new SmartPropertyData<DecodeDigitalLevelInputContent, DigitalLevelInputRequirement>());

        /// <summary>
        /// This <see cref="SmartProperty{TValue}"/> keeps track of the <see cref="CoreFunctionalityRequirement"/> property.
        /// </summary>
        private static readonly SmartProperty<CoreFunctionalityRequirement, DecodeDigitalLevelInputContent> s_virtualInputFunctionalityRequirement = CreateHiddenProperty(
            new SmartPropertyData<DecodeDigitalLevelInputContent, CoreFunctionalityRequirement>());

        /// <summary>
        /// This <see cref="SmartProperty{TValue}"/> keeps track of the <see cref="IsProtected"/> property.
        /// </summary>
        private static readonly SmartProperty<bool, DecodeDigitalLevelInputContent> s_isProtected = CreateProperty(
            content => content.IsProtected,
            new PersistedBooleanData<DecodeDigitalLevelInputContent>(
                (content, isProtected) => content.OnIsProtectedChanged(EventArgs.Empty)));

        /// <summary>
        /// The underlying PI Stream that contains the channel.
        /// </summary>
        private IOStream m_stream;

        /// <summary>
        /// Gets the <see cref="InputKey"/> that can be used to link to an input that the
        /// content defines.
        /// </summary>
        public InputKey Input
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the name of the <see cref="Input"/>.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public String Name
        {
            get
            {
                return s_name.GetValue(this);
            }

            set
            {
                // Name is guarded by LockedByParent, while the other setters check IsEditable.
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                if (s_name.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetNameUndoToken))
                    {
                        // The value is stored before CreateInput so the new input and key use the
                        // new name. Both changes share one undo step.
                        s_name.SetValue(this, value);

                        // The name is part of the PI Channel ID so we need to re-create
                        CreateInput();
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the <see cref="Name"/> property of the <see cref="DecodeDigitalLevelInputContent"/> has changed.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Raises the <see cref="NameChanged"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data. </param>
        protected override void OnNameChanged(EventArgs e)
        {
            // The base handler runs before subscribers to NameChanged are notified.
            base.OnNameChanged(e);

            if (NameChanged != null)
            {
                NameChanged(this, e);
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="TimeoutBehavior"/>.
        /// </summary>
        public TimeoutBehavior TimeoutBehavior
        {
            get
            {
                return s_timeoutBehavior.GetValue(this);
            }

            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                s_timeoutBehavior.SetValue(this, value);
            }
        }

        /// <summary>
        /// Raised when the <see cref="TimeoutBehavior"/> property of the <see cref="DecodeDigitalLevelInputContent"/> has changed.
        /// </summary>
        public event EventHandler TimeoutBehaviorChanged;

        /// <summary>
        /// Raises the <see cref="TimeoutBehaviorChanged"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data. </param>
        private void OnTimeoutBehaviorChanged(EventArgs e)
        {
            if (TimeoutBehaviorChanged != null)
            {
                TimeoutBehaviorChanged(this, e);
            }
        }

        /// <summary>
        /// Gets or sets the default value that will be used when the input has
        /// not been seen for longer than the recording rate.
        /// </summary>
        public double Default
        {
            get
            {
                return s_default.GetValue(this);
            }

            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                s_default.SetValue(this, value);
            }
        }

        /// <summary>
        /// Raised when the <see cref="Default"/> property of the <see cref="DecodeDigitalLevelInputContent"/> has changed.
        /// </summary>
        public event EventHandler DefaultChanged;

        /// <summary>
        /// Raises the <see cref="DefaultChanged"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data. </param>
        private void OnDefaultChanged(EventArgs e)
        {
            if (DefaultChanged != null)
            {
                DefaultChanged(this, e);
            }
        }

        /// <summary>
        /// Gets or sets whether the channel is protected.
        /// </summary>
        public bool IsProtected
        {
            get
            {
                return s_isProtected.GetValue(this);
            }

            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                if (s_isProtected.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetIsProtectedUndoToken))
                    {
                        s_isProtected.SetValue(this, value);

                        // The input carries the protection flag so we need to re-create
                        CreateInput();
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the <see cref="IsProtected"/> property of the <see cref="DecodeDigitalLevelInputContent"/> has changed.
        /// </summary>
        public event EventHandler IsProtectedChanged;

        /// <summary>
        /// Raises the <see cref="IsProtectedChanged"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data. </param>
        private void OnIsProtectedChanged(EventArgs e)
        {
            if (IsProtectedChanged != null)
            {
                IsProtectedChanged(this, e);
            }
        }

        /// <summary>
        /// Called when the <see cref="IsEditable"/> property is about to changed.
        /// </summary>
        protected override void OnPreviewIsEditableChanged()
        {
            base.OnPreviewIsEditableChanged();

            // The IsEditable being about to change can coincide with the next
            // attached event, so re-creation based on that event will happen at the
            // same time as existing content, which can lead to exceptions when creating
            // two devices with the same name. So re-create the content here, right before
            // the flag changes.
            CreateInput();
        }

        /// <summary>
        /// Called when the <see cref="DataType"/> is about to change.
        /// </summary>
        protected override void OnPreviewDataTypeChanged()
        {
            base.OnPreviewDataTypeChanged();

            // The DataType being about to change can coincide with the next
            // attached event, so re-creation based on that event will happen at the
            // same time as existing content, which can lead to exceptions when creating
            // two devices with the same name. So re-create the content here, right before
            // the flag changes.
            CreateInput();
        }

        /// <summary>
        /// Called when the <see cref="IOContentDevice.Rate"/> is about to change.
        /// </summary>
        /// <param name="newRate">The new value of the <see cref="IOContentDevice.Rate"/> property.</param>
        protected override void OnPreviewRateChanged(int newRate)
        {
            UpdateRateRequirements(newRate);
        }

        /// <summary>
        /// Update the input requirements to match the current rate.
        /// </summary>
        /// <param name="newRate">The new value of the <see cref="IOContentDevice.Rate"/> property.</param>
        private void UpdateRateRequirements(int newRate)
        {
            // The stored requirement object is changed in place, so it needs no SetValue.
            var digitalInputRequirement = s_inputRequirement.GetValue(this);
            digitalInputRequirement.MaximumRate = newRate;
            // Minimum and maximum are set to the same value, which pins the requirement to exactly
            // newRate.
            digitalInputRequirement.MinimumRate = newRate;
        }

        /// <summary>
        /// Called when the element is being validated.
        /// </summary>
        protected override void OnValidate()
        {
            // First clear the name property
            ClearErrorsForProperty(s_name);

            // And the default property
            ClearErrorsForProperty(s_default);

            // And the is protected property
            ClearErrorsForProperty(s_isProtected);

            // Then call base which performs validation of required devices, etc.
            base.OnValidate();

            // Then do remaining validation
            if (String.IsNullOrEmpty(Name))
            {
                AddErrorForProperty(
                    s_name,
                    new ValidationResult(this, StreamsResources.DigitalLevelInputMustBeNamed, ValidationSeverity.Error));
            }

            // Validate default value
            var isSigned = DataType.IsSigned();
            // Only unsigned types reject negatives. For example, UInt32 with Default -1 is
            // reported here.
            if (!isSigned && Default < 0)
            {
                AddErrorForProperty(
                    s_default,
                    new ValidationResult(this, StreamsResources.DefaultIsNegativeForUnsignedChannel, ValidationSeverity.Error));
                // This return ends validation, so the range, integer and protection checks below
                // do not run for this case.
                return;
            }
            else
            {
                long maximumValue;
                long minimumValue;
                if (isSigned)
                {
                    // The bounds are always the 32-bit ones, whatever the size of DataType. A
                    // signed type accepts any whole value in the Int32 range.
                    maximumValue = Int32.MaxValue;
                    minimumValue = Int32.MinValue;
                }
                else
                {
                    minimumValue = 0;
                    // For an unsigned type, 4294967295 is the largest accepted default, and
                    // 4294967296 is reported as too large.
                    maximumValue = UInt32.MaxValue;
                }

                if (Default > maximumValue)
                {
                    AddErrorForProperty(
                        s_default,
                        new ValidationResult(this, StreamsResources.DefaultValueTooLarge, ValidationSeverity.Error));
                }
                else if (Default < minimumValue)
                {
                    AddErrorForProperty(
                        s_default,
                        new ValidationResult(this, StreamsResources.DefaultValueTooSmall, ValidationSeverity.Error));
                }
                else if ((isSigned && (int)Default != Default) ||
                    (!isSigned && (uint)Default != Default))
                {
                    // This is reached only when Default is in range, so the cast cannot overflow.
                    // A value of 2.5 casts to 2, which differs, so it is reported as not an
                    // integer.
                    AddErrorForProperty(
                        s_default,
                        new ValidationResult(this, StreamsResources.DefaultValueIsNotAnInteger, ValidationSeverity.Error));
                }
            }

            // Validate IsProtected property
            if (IsProtected && !m_stream.IsProtected)
            {
                // m_stream is assigned in OnInitialized, so this check depends on initialization
                // having run. The message includes the channel name and the stream name, formatted
                // with the current culture.
                var error = String.Format(System.Globalization.CultureInfo.CurrentCulture, StreamsResources.Error_ProtectedChannelInUnprotectedStream, Name, m_stream.Name);
                AddErrorForProperty(s_isProtected, new ValidationResult(this, error, ValidationSeverity.Error));
            }
        }

        /// <summary>
        /// Creates the input of the content.
        /// </summary>
        private void CreateInput()
        {
            // Only create the input when everything is initialized and Name is non-null/empty
            DigitalLevelInput input = null;
            // Both values stay null unless initialized and named. In that case the input and every
            // requirement key are cleared rather than left pointing at an old name.
            InputKey key = null;
            if (HasBeenInitialized && !String.IsNullOrEmpty(Name))
            {
                // The minimum rate is 1 and the maximum is IORequirement.MaximumAllowedRate. The
                // exact rate is pinned on the requirement instead.
                input = new DigitalLevelInput(
                    Name,
                    1,
                    IORequirement.MaximumAllowedRate,
                    DataType,
                    IsProtected);
                // The key is built from Name, so a rename produces a new key.
                key = new InputKey(Name);
            }

            // The same key goes to both requirements and to Input, so all three always refer to
            // one input.
            s_input.SetValue(this, input);
            s_inputRequirement.GetValue(this).Key = key;
            s_levelInputRequirement.GetValue(this).Key = key;
            Input = key;
        }

        /// <summary>
        /// Called when the setup element structure is considered to be complete.
        /// </summary>
        protected override void OnInitialized()
        {
            // The base handler runs first, before the stream is looked up and the input is built.
            base.OnInitialized();

            // Store the stream
            m_stream = GetAncestors(false).OfType<IOStream>().First();

            // Any earlier CreateInput call before initialization left the input empty, so it is
            // built here.
            CreateInput();
        }

        /// <summary>
        /// Retrieves the name of the item.
        /// </summary>
        /// <returns>The name of the item; or <c>null</c> if no name could be retrieved. </returns>
        protected override String GetName()
        {
            // This can return null or an empty string while the element is unnamed.
            return Name;
        }

        /// <summary>
        /// Retrieves the name of the type of the URI for the element.
        /// </summary>
        /// <returns>The resource name.</returns>
        protected override string GetUriTypeName()
        {
            return "Digital Level Input";
        }

        /// <summary>
        /// An implementation of <see cref="DigitalLevelInput"/> containing only the core
        /// and unchangeable behavior.
        /// </summary>
        /// <remarks>This class only exist to expose protected behavior.</remarks>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Maintainability",
            "CA1501:AvoidExcessiveInheritance")]
        private class DigitalLevelInput : DordaVio.Toolset.Setups.IO.DigitalLevelInput
        {
            /// <summary>
            /// Indiciates whether the channel is protected.
            /// </summary>
            private readonly bool m_isProtected;

            /// <summary>
            /// Initialized a new instance of the <see cref="DigitalLevelInput"/> class.
            /// </summary>
            /// <param name="name">The name of the connector.</param>
            /// <param name="minRate">The minmium rate at which the digital level input can pass data.</param>
            /// <param name="maxRate">The maximum rate at which the digital level input can pass data.</param>
            /// <param name="dataType">The data type in which the data is encoded.</param>
            /// <param name="isProtected"><c>true</c> to create a protected channel, <c>false</c> otherwise.</param>
            public DigitalLevelInput(string name, int minRate, int maxRate, DataType dataType, bool isProtected)
                : base(name, StreamsResources.VirtualDigitalLevelInputConnectorDescription, minRate, maxRate, dataType, GetAvailableInputConditioningModes(), false)
            {
                // Protection is fixed when the input is built, which is why changing IsProtected
                // re-creates it.
                m_isProtected = isProtected;
            }

            /// <summary>
            /// Retrieves the Available <see cref="DigitalInputConditioningMode"/>s.
            /// </summary>
            /// <returns>The available modes.</returns>
            private static IEnumerable<DigitalInputConditioningMode> GetAvailableInputConditioningModes()
            {
                // Active is the only conditioning mode offered.
                yield return DigitalInputConditioningMode.Active;
            }

            /// <summary>
            /// Gets an array of all categories that the connector is part of.
            /// </summary>
            public override IEnumerable<Guid> Categories
            {
                get
                {
                    // Here typeof resolves to this nested private class, not the base
                    // IO.DigitalLevelInput.
                    yield return CategoryFromType(typeof(DigitalLevelInput));
                }
            }

            /// <summary>
            /// Indicates that the channel is virtual.
            /// </summary>
            public override bool IsVirtual
            {
                // Always virtual. No physical connector backs this input.
                get { return true; }
            }

            /// <summary>
            /// Gets a value indicating whether the channels is protected, that is
            /// implemented by hardware application.
            /// </summary>
            /// <returns><c>true</c> if the channel is protected; <c>false</c> otherwise.</returns>
            public override bool IsProtected
            {
                get { return m_isProtected; }
            }
        }
    }
}
