/*
 * Holds the settings for one channel decoded from a raw bit stream and turns them into locked
 * channel objects that the rest of the setup can use. Each setter that changes the produced
 * channel, and each preview hook from the base content, rebuilds those channels through
 * CreateChannels. CreateChannels does nothing until the element is initialized. OnInitialized
 * finds the owning IOStream and runs the first build. Serialize and Deserialize keep a versioned
 * field order. OnValidate checks the name, the default value and the protection flag against the
 * stream.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Functions;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Describes a channel that must be decoded from a raw bit stream.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class DecodeChannelContent : ChannelContent
    {
        /// <summary>
        /// Written first by Serialize. Deserialize rejects any stream whose stored version is
        /// higher than this value, and uses lower values to skip fields that did not exist yet.
        /// </summary>
        private const int s_currentVersion = 3;


        /// <summary>
        /// Constructs a new <see cref="DecodeChannelContent"/>.
        /// </summary>
        internal DecodeChannelContent(bool measuresAreInBits)
            : base(measuresAreInBits)
        {
            // Each instance gets its own pair of requirement objects. UpdateRateRequirements
            // changes their bounds in place and CreateChannels changes their keys in place, so
            // they must not be shared.
            s_channelRequirement.SetValue(this,
                new ChannelRequirement(KeyValidation.ErrorWhenNoKey, FixedRequirements.None)
                {
                    RateConstraintsApply = true
                });

            s_rawChannelRequirement.SetValue(this,
                new ChannelRequirement(KeyValidation.None, FixedRequirements.None)
                {
                    RateConstraintsApply = true
                });

            // Starts the user unit as empty rather than null. A version-1 load also ends with this
            // value.
            s_userUnit.SetValue(this, string.Empty);
            // F32 is the starting scaled type. Because it is floating point, CreateChannels never
            // takes the pass-through branch until a caller picks an integer scaled type.
            s_scaledDataType.SetValue(this, DataType.F32);
        }

        #region Persistence
        /// <summary>
        /// Reads the fields in the same order Serialize writes them, then rebuilds the channels
        /// from the loaded values. For example, a version-1 stream stops after the timeout
        /// behavior, gets an empty user unit, and keeps the protection flag at its current value.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int loadedVersion = reader.ReadInt32();
            if (loadedVersion > s_currentVersion)
                throw new IOException(SetupElement.PersistenceVersionTooNew);

            // The base data is read before the fields below. Quantity is only known once
            // base.Deserialize has run, and the user-unit branch depends on it.
            base.Deserialize(reader);

            s_name.Read(this, reader);
            s_default.Read(this, reader);
            s_scaledDataType.Read(this, reader);
            s_timeoutBehavior.Read(this, reader);

            //Since v2
            if (loadedVersion > 1)
            {
                // Matches the condition in Serialize, which writes the user unit only when
                // Quantity is None. Otherwise the unit is worked out from the units database, and
                // no bytes are consumed for it.
                if (Quantity == Quantity.None)
                    s_userUnit.Read(this, reader);
                else
                    s_userUnit.SetValue(this, DordaVio.UnitsDatabase.Instance.UnitAbbr(Quantity, Unit.None));

                //Since v3
                if (loadedVersion > 2)
                    s_isProtected.Read(this, reader);
            }
            else
                s_userUnit.SetValue(this, string.Empty);

            // Does nothing if the element has not been initialized yet; OnInitialized builds the
            // channels later in that case.
            CreateChannels();
        }

        /// <summary>
        /// Writes the version, then the base data, then this class's fields. A reader must see the
        /// same Quantity to know whether the user-unit string is present.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);

            base.Serialize(writer);
            
            s_name.Write(this, writer);
            s_default.Write(this, writer);
            s_scaledDataType.Write(this, writer);
            s_timeoutBehavior.Write(this, writer);
            if (Quantity == Quantity.None)
                s_userUnit.Write(this, writer);

            // Always written, since the current version is 3. Deserialize only reads it for
            // version 3 or later.
            s_isProtected.Write(this, writer);
        }

        #endregion Persistence

        #region Properties and Events

        /// <summary>
        /// Gets the decoded channel's key.
        /// </summary>
        public ChannelKey Channel { get; private set; }

        #region Name

        /// <summary>
        /// Gets or sets the decoded channel's name.
        /// </summary>
      
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public string Name
        {
            get { return s_name.GetValue(this); }
            set
            {
                // Guarded by LockedByParent rather than IsEditable, unlike the other setters in
                // this class.
                if (LockedByParent)
                    throw new NotEditableException();
                // Assigning the same name is a no-op: no undo step is recorded and the channels
                // are not rebuilt.
                if (s_name.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetNameUndoToken))
                    {
                        s_name.SetValue(this, value);

                        // Runs inside the undo token's scope, so the new channel names are built
                        // under the same token as the name change.
                        CreateChannels();
                    }
                }
            }
        }

        /// <summary>
        /// Each SmartProperty pairs a getter with a data handler that calls back into the matching
        /// On...Changed method when the stored value changes.
        /// </summary>
        private static readonly SmartProperty<string, DecodeChannelContent> s_name =
            CreateProperty((DecodeChannelContent content) => content.Name,
                new PersistedStringData<DecodeChannelContent>(
                    (content, newName) => content.OnNameChanged(EventArgs.Empty)));

        /// <summary>
        /// Occurs after the value of <see cref="Name"/> has changed.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Raises the <see cref="NameChanged"/> event.
        /// </summary>
        /// <param name="e">
        ///    An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        protected override void OnNameChanged(EventArgs e)
        {
            // Calls the base first, then raises this class's NameChanged event.
            base.OnNameChanged(e);

            if (NameChanged != null)
                NameChanged(this, e);
        }

        #endregion Name

        #region Default

        /// <summary>
        /// Gets or sets the decoded channel's default value.
        /// </summary>
        public double Default
        {
            get { return s_default.GetValue(this); }
            set
            {
                // Changing Default neither opens an undo token nor rebuilds the channels.
                // CreateChannels does not use the default; only OnValidate reads it.
                if (!IsEditable)
                    throw new NotEditableException();
                s_default.SetValue(this, value);
            }
        }

        private static readonly SmartProperty<double, DecodeChannelContent> s_default =
            CreateProperty((DecodeChannelContent content) => content.Default,
                new PersistedDoubleData<DecodeChannelContent>(
                    (content, defaultValue) => content.OnDefaultChanged(EventArgs.Empty)));

        /// <summary>
        /// Occurs after the value of <see cref="Default"/> has changed.
        /// </summary>
        public event EventHandler DefaultChanged;

        /// <summary>
        /// Raises the <see cref="DefaultChanged"/> event.
        /// </summary>
        /// <param name="e">
        ///    An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void OnDefaultChanged(EventArgs e)
        {
            if (DefaultChanged != null)
                DefaultChanged(this, e);
        }

        #endregion Default

        #region ScaledDataType

        /// <summary>
        /// Gets or sets the decoded channel's scaled data type.
        /// </summary>
        public DataType ScaledDataType
        {
            get { return s_scaledDataType.GetValue(this); }
            set
            {
                if (!IsEditable)
                    throw new NotEditableException();
                // A scaled type change can switch CreateChannels between the single pass-through
                // channel and the raw-plus-calibrated pair, so it rebuilds inside the undo token.
                if (s_scaledDataType.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetScaledDataTypeUndoToken))
                    {
                        s_scaledDataType.SetValue(this, value);
                        
                        CreateChannels();
                    }
                }
            }
        }

        private static readonly SmartProperty<DataType, DecodeChannelContent> s_scaledDataType =
            CreateProperty((DecodeChannelContent content) => content.ScaledDataType,
                new EnumData<DecodeChannelContent, DataType>(
                    (content, scaledDataType) => content.OnScaledDataTypeChanged(EventArgs.Empty)));

        /// <summary>
        /// Occurs after the value of <see cref="ScaledDataType"/> has changed.
        /// </summary>
        public event EventHandler ScaledDataTypeChanged;

        /// <summary>
        /// Raises the <see cref="ScaledDataTypeChanged"/> event.
        /// </summary>
        /// <param name="e">
        ///    An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void OnScaledDataTypeChanged(EventArgs e)
        {
            if (ScaledDataTypeChanged != null)
                ScaledDataTypeChanged(this, e);
        }

        #endregion ScaledDataType

        #region TimeoutBehavior

        /// <summary>
        /// Gets or sets the value to use when the data is not received for this channel.
        /// </summary>
        public TimeoutBehavior TimeoutBehavior
        {
            get { return s_timeoutBehavior.GetValue(this); }
            set 
            {
                // Like Default, the timeout behavior does not affect the channels that
                // CreateChannels builds, so it is stored without a rebuild or undo token.
                if (!IsEditable)
                    throw new NotEditableException();
                s_timeoutBehavior.SetValue(this, value); 
            }
        }

        private static readonly SmartProperty<TimeoutBehavior, DecodeChannelContent> s_timeoutBehavior =
            CreateProperty((DecodeChannelContent content) => content.TimeoutBehavior,
                new EnumData<DecodeChannelContent, TimeoutBehavior>(
                    (content, behavior) => content.OnTimeoutBehaviorChanged(EventArgs.Empty)));

        /// <summary>
        /// Occurs after the value of <see cref="TimeoutBehavior" /> has changed.
        /// </summary>
        public event EventHandler TimeoutBehaviorChanged;

        /// <summary>
        /// Raises the <see cref="TimeoutBehaviorChanged" /> event.
        /// </summary>
        /// <param name="e">
        ///    An <see cref="EventArgs" /> that contains the event data.
        /// </param>
        private void OnTimeoutBehaviorChanged(EventArgs e)
        {
            if (TimeoutBehaviorChanged != null)
                TimeoutBehaviorChanged(this, e);
        }
        #endregion TimeoutBehavior

        #region Channel

        /// <summary>
        /// Hidden properties that hold the calibrated channel and the raw decode channel from the
        /// last CreateChannels run. Either one may be null.
        /// </summary>
        private static readonly SmartProperty<Channel, DecodeChannelContent> s_channel =
            CreateHiddenProperty<Channel, DecodeChannelContent>(new SmartPropertyData<DecodeChannelContent, Channel>());

        #endregion Channel

        #region RawChannel
        private static readonly SmartProperty<Channel, DecodeChannelContent> s_rawChannel =
            CreateHiddenProperty<Channel, DecodeChannelContent>(new SmartPropertyData<DecodeChannelContent, Channel>());
        #endregion RawChannel

        #region ChannelRequirements
        /// <summary>
        /// The requirement for the channel this content provides (keyed with ErrorWhenNoKey) and
        /// the requirement for the raw decode channel (KeyValidation.None). The constructor creates
        /// both with RateConstraintsApply set.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, DecodeChannelContent> s_channelRequirement =
            CreateHiddenProperty<ChannelRequirement, DecodeChannelContent>(new SmartPropertyData<DecodeChannelContent, ChannelRequirement>());

        private static readonly SmartProperty<ChannelRequirement, DecodeChannelContent> s_rawChannelRequirement =
            CreateHiddenProperty<ChannelRequirement, DecodeChannelContent>(new SmartPropertyData<DecodeChannelContent, ChannelRequirement>());
        #endregion ChannelRequirements

        #region UserUnit

        /// <summary>
        /// Gets or sets the channel's user unit.
        /// </summary>
        public string UserUnit
        {
            get { return s_userUnit.GetValue(this); }
            set
            {
                // Only editable while Quantity is None. When a quantity is chosen, the unit is
                // worked out from the quantity instead.
                if (!IsEditable || Quantity != Quantity.None)
                    throw new NotEditableException();

                // There is no equality check here, so assigning the same unit still records an
                // undo step and rebuilds the channels.
                using (GetUndoToken(StreamsResources.SetUserUnitUndoToken))
                {
                    s_userUnit.SetValue(this, value);

                    CreateChannels();
                }
            }
        }
        private static readonly SmartProperty<string, DecodeChannelContent> s_userUnit =
            CreateProperty((DecodeChannelContent content) => content.UserUnit,
                new PersistedStringData<DecodeChannelContent>(
                    (content, newUserUnit) => content.OnUserUnitChanged(EventArgs.Empty)));

        /// <summary>
        /// Occurs after the value of <see cref="UserUnit"/> has changed.
        /// </summary>
        public event EventHandler UserUnitChanged;

        /// <summary>
        /// Raises the <see cref="UserUnitChanged"/> event.
        /// </summary>
        /// <param name="e">
        ///    An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void OnUserUnitChanged(EventArgs e)
        {
            if (UserUnitChanged != null)
                UserUnitChanged(this, e);
        }

        #endregion UserUnit

        #region IsProtected

        /// <summary>
        /// Gets or sets a value indicating whether the values in this channel
        /// should be encrypted when written to a data file.
        /// </summary>
        public bool IsProtected
        {
            get { return s_isProtected.GetValue(this); }
            set
            {
                if (!IsEditable)
                    throw new NotEditableException();
                
                // The channels carry the protection flag, so a change rebuilds them. OnValidate
                // also checks it against the owning stream.
                if (s_isProtected.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetIsProtectedUndoToken))
                    {
                        s_isProtected.SetValue(this, value);

                        CreateChannels();
                    }
                }
            }
        }

        private static readonly SmartProperty<bool, DecodeChannelContent> s_isProtected =
            CreateProperty((DecodeChannelContent content) => content.IsProtected,
                new PersistedBooleanData<DecodeChannelContent>(
                    (content, isProtected) => content.OnIsProtectedChanged(EventArgs.Empty)));

        /// <summary>
        /// Occurs after the value of <see cref="IsProtected"/> has changed.
        /// </summary>
        public event EventHandler IsProtectedChanged;

        /// <summary>
        /// Raises the <see cref="IsProtectedChanged"/> event.
        /// </summary>
        /// <param name="e">
        ///    An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void OnIsProtectedChanged(EventArgs e)
        {
            if (IsProtectedChanged != null)
                IsProtectedChanged(this, e);
        }

        #endregion IsProtected

        #region DongleProtectionCodeExists

        /// <summary>
        /// Gets a value indicating whether a dongle protection code has been
        /// generated for this setup.
        /// </summary>
        public bool DongleProtectionCodeExists
        {
            // Returns false before initialization without touching Setup.
            get { return HasBeenInitialized && Setup.DongleProtectionCodeExists; }
        }

        #endregion

        #endregion Properties and Events

        /// <summary>
        /// The first IOStream ancestor, assigned in OnInitialized. OnValidate reads its IsProtected
        /// and Name.
        /// </summary>
        private IOStream m_stream;
      
        /// <summary>
        /// Default is revalidated before the base handler runs, then the channels are rebuilt. A
        /// new raw data type can change both the pass-through test and the raw channel's type.
        /// </summary>
        protected override void OnPreviewDataTypeChanged()
        {
            //Revalidate Default in case its incompatibility threshold
            //is changed
            s_default.Revalidate(this);
            
            base.OnPreviewDataTypeChanged();

            CreateChannels();
        }

        /// <summary>
        /// Gain and offset feed both the pass-through test and the GainOffset function, so each
        /// change rebuilds the channels.
        /// </summary>
        protected override void OnPreviewGainChanged()
        {
            base.OnPreviewGainChanged();

            CreateChannels();
        }

        protected override void OnPreviewOffsetChanged()
        {
            base.OnPreviewOffsetChanged();

            CreateChannels();
        }

        /// <summary>
        /// Quantity decides which DecodeChannel constructor is used and whether the user unit or
        /// the output unit goes to the calibrated channel.
        /// </summary>
        protected override void OnPreviewQuantityChanged()
        {
            base.OnPreviewQuantityChanged();

            CreateChannels();
        }

        protected override void OnPreviewUnitChanged()
        {
            base.OnPreviewUnitChanged();

            CreateChannels();
        }

        /// <summary>
        /// Does not call the base handler. It only pins the requirement bounds to the new rate.
        /// </summary>
        protected override void OnPreviewRateChanged(int newRate)
        {
            UpdateRateRequirements(newRate);
        }

        /// <summary>
        /// Sets both bounds to the same value. For example, newRate 100 gives Minimum = Maximum =
        /// 100 on both requirements. On an initialized setup that is running an undo or redo, the
        /// requirements are left unchanged.
        /// </summary>
        private void UpdateRateRequirements(int newRate)
        {
            if (!HasBeenInitialized || !Setup.IsPerformingUndoOrRedo)
            {
                // The requirement objects are changed in place, not replaced through SetValue.
                ChannelRequirement req = s_channelRequirement.GetValue(this);
                req.Maximum = newRate;
                req.Minimum = newRate;

                req = s_rawChannelRequirement.GetValue(this);
                req.Maximum = newRate;
                req.Minimum = newRate;
            }
        }

        /// <summary>
        /// Rebuilds the channel objects from the current settings and points both requirements at
        /// them. Before initialization it does nothing.
        /// </summary>
        private void CreateChannels()
        {
            if (HasBeenInitialized)
            {
                CalibratedChannel scaledChannel = null;
                Channel rawChannel = null;
                ChannelKey rawChannelKey = null;
                ChannelKey scaledChannelKey = null;

                // An empty or null name leaves every channel and key null. The lines after the
                // branch then clear the stored channels and requirement keys.
                if (!string.IsNullOrEmpty(Name))
                {
                    // Pass-through test: an integer scaled type with the same signedness as the
                    // raw type and at least its size, no unit, gain 1 and offset 0. If all of
                    // these hold, raw values can be stored unchanged, so one decode channel named
                    // Name with the scaled type is enough. If any one fails, for example Gain = 2,
                    // the raw-plus-calibrated pair is built instead.
                    if (!ScaledDataType.IsFloatingPoint() &&
                         DataType.IsSigned() == ScaledDataType.IsSigned() &&
                         DataType.Size() <= ScaledDataType.Size() &&
                         Unit == Unit.None &&
                         Gain == 1 &&
                         Offset == 0)
                    {
                        //We don't need any function; we can simply
                        //lock the decode channel and not provide a
                        //raw channel
                        if (Quantity == Quantity.None)
                            //using user unit
                            rawChannel = new DecodeChannel(Name, UserUnit, ScaledDataType, false, IsProtected);
                        else
                            //using specified quantity
                            rawChannel = new DecodeChannel(Name, Quantity, ScaledDataType, false, IsProtected);

                        // The channel is locked before its key is taken. This is the only channel
                        // here, so both requirement keys end up naming it.
                        rawChannel.Lock();
                        rawChannelKey = new ChannelKey(rawChannel.Name);
                    }
                    else
                    {
                        // The raw channel gets a name formatted from a resource with Name, an
                        // empty unit, and the raw DataType. It is created with the diagnostic flag
                        // set to true.
                        rawChannel = new DecodeChannel(string.Format(CultureInfo.CurrentCulture,
                                                                     StreamsResources.RawDecodeChannelName,
                                                                    Name),
                                                                    string.Empty,
                                                                    DataType, true, IsProtected);
                        
                        
                        rawChannel.Lock();
                        rawChannelKey = new ChannelKey(rawChannel.Name);


                        // The lambda reads the captured rawChannelKey local, which was assigned
                        // just above. The calibrated channel therefore takes its input from the
                        // raw decode channel.
                        scaledChannel = new CalibratedChannel(Quantity.None, () => rawChannelKey)
                          {
                              Name = Name,
                              Quantity = Quantity,
                          };

                        // Same rule as persistence: with no quantity, the free-text user unit is
                        // used; otherwise the content's Unit becomes the output unit.
                        if (Quantity == Quantity.None)
                            scaledChannel.UserUnit = UserUnit;
                        else
                            scaledChannel.OutputUnit = Unit;

                        scaledChannel.DataType = ScaledDataType;
                        // The function type is set before Function is read, so that Function holds
                        // the GainOffset instance whose gain and offset are copied next.
                        scaledChannel.FunctionType = FunctionType.GainOffset;

                        GainOffsetFunction func = scaledChannel.Function as GainOffsetFunction;
                        func.Gain = Gain;
                        func.Offset = Offset;

                        // Locked only after every property is set. The scaled key uses the plain
                        // Name, while the raw channel uses the formatted raw name.
                        scaledChannel.Lock();
                        scaledChannelKey = new ChannelKey(Name);
                    }
                }

                // The stored channels are replaced on every run, including with null when no name
                // is set.
                s_channel.SetValue(this, scaledChannel);
                s_rawChannel.SetValue(this, rawChannel);
                // The requirement keys are set to the keys just built, or cleared to null when no
                // channel exists. The channel requirement (which errs without a key) names the
                // channel the content gives: the scaled one, or in the pass-through case the decode
                // channel itself.
                s_rawChannelRequirement.GetValue(this).Key = rawChannelKey;
                s_channelRequirement.GetValue(this).Key = scaledChannelKey ?? rawChannelKey;

                // Channel always holds the raw decode channel's key. In the pass-through case that
                // channel is also the one named by the channel requirement.
                Channel = rawChannelKey;
            }
        }

        #region Private classes
        /// <summary>
        /// A Channel whose IsProtected reports the flag passed to its constructor. The two
        /// constructors differ only in taking a free-text unit or a Quantity.
        /// </summary>
        private sealed class DecodeChannel : Channel
        {
            private readonly bool m_isProtected;

            public DecodeChannel(string name, string userUnit, DataType dataType, bool isDiagnostic, bool isProtected)
                : base(name, userUnit, 1, ChannelRequirement.MaximumAllowedSynchronousRate, dataType, isDiagnostic)
            {
                m_isProtected = isProtected;
            }

            public DecodeChannel(string name, Quantity quantity, DataType dataType, bool isDiagnostic, bool isProtected)
                : base(name, quantity, 1, ChannelRequirement.MaximumAllowedSynchronousRate, dataType, isDiagnostic)
            {
                m_isProtected = isProtected;
            }

            public override bool IsProtected
            {
                get { return m_isProtected; }
            }
        }
        #endregion Private classes

        #region Validation

        /// <summary>
        /// Clears this class's earlier errors for name, default and protection before the base
        /// validation, so errors do not pile up across runs.
        /// </summary>
        protected override void OnValidate()
        {
            ClearErrorsForProperty(s_name);
            ClearErrorsForProperty(s_default);
            ClearErrorsForProperty(s_isProtected);

            base.OnValidate();

            //Name must be specified
            if (string.IsNullOrEmpty(Name))
            {
                AddErrorForProperty(s_name, 
                    new ValidationResult(this, StreamsResources.ChannelMustBeNamed, ValidationSeverity.Error));
            }

            //Default must be an integer value that is representable in
            //the raw data type
            bool signed = DataType.IsSigned();
            // A negative default on an unsigned raw type gets only the negative-value error. The
            // range and integer checks below are skipped in that case.
            if (!signed && Default < 0d)
            {
                AddErrorForProperty(s_default,
                    new ValidationResult(this, StreamsResources.DefaultIsNegativeForUnsignedChannel,
                    ValidationSeverity.Error));
            }
            else
            {
                // The bounds are the 32-bit int or uint limits, whatever size the raw type is. For
                // example, a signed type with Default 3e9 exceeds 2147483647 and is reported as
                // too large.
                long minVal, maxVal;
                if (signed)
                {
                    minVal = int.MinValue;
                    maxVal = int.MaxValue;
                }
                else
                {
                    minVal = 0;
                    maxVal = uint.MaxValue;
                }

                if (Default > maxVal)
                {
                    AddErrorForProperty(s_default, 
                        new ValidationResult(this, StreamsResources.DefaultValueTooLarge, 
                            ValidationSeverity.Error));
                }
                else if (Default < minVal)
                {
                    AddErrorForProperty(s_default, 
                        new ValidationResult(this, StreamsResources.DefaultValueTooSmall,
                            ValidationSeverity.Error));
                }
                else if ((signed && (int)Default != Default) || (!signed && (uint)Default != Default))
                {
                    AddErrorForProperty(s_default,
                        new ValidationResult(this, StreamsResources.DefaultValueIsNotAnInteger,
                            ValidationSeverity.Error));
                }
            }

            // A protected channel inside a stream that is not protected is an error. The message
            // includes both the channel's name and the stream's name.
            if (IsProtected && !m_stream.IsProtected)
            {
                string msg = string.Format(CultureInfo.CurrentCulture,
                                           StreamsResources.Error_ProtectedChannelInUnprotectedStream,
                                           Name, m_stream.Name);

                AddErrorForProperty(s_isProtected, new ValidationResult(this, msg, ValidationSeverity.Error));
            }
        }

        #endregion Validation

        /// <summary>
        /// After base initialization, the owning stream is taken as the first IOStream among the
        /// ancestors; First throws if there is none. The channels are then built, which is the
        /// first point at which CreateChannels does any work.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            m_stream = GetAncestors(false).OfType<IOStream>().First();
            CreateChannels();
        }

        /// <summary>
        /// The element's name is the decoded channel's Name, so it may be empty until a name is
        /// set.
        /// </summary>
        protected override string GetName()
        {
            return Name;
        }

        /// <summary>
        /// Reports this content under the fixed type name "Channel".
        /// </summary>
        protected override string GetUriTypeName()
        {
            return "Channel";
        }
    }
}
