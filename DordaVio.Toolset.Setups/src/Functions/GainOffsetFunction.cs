/*
 * Builds a math function that rescales one input channel with a gain and an offset. Four persisted
 * values are held in static SmartProperty descriptors: gain, offset, whether the offset comes
 * before the gain, and whether the gain divides instead of multiplies. Each setter refuses changes
 * while LockedByParent is set, and each descriptor's change callback raises the matching event.
 * BuildEvaluationTree turns the current values into a tree of math nodes that reads the resolved
 * channel. OnValidate flags a zero gain only while inversion is on, so turning InvertGain on or
 * off also revalidates the gain.
 */
namespace DordaVio.Toolset.Setups.Functions {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using DordaVio.Calibration;

    /// <summary>
    /// Represents a function used to modify the gain and offset of a channel.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class GainOffsetFunction : MathFunction {
        /// <summary>
        /// Serialize writes this version first. Deserialize accepts streams of this version or
        /// lower and rejects any higher version.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        /// <summary>
        /// Each descriptor ties a property getter to persisted storage and runs the given callback
        /// when the stored value changes. Here the callback raises GainChanged.
        /// </summary>
        private static readonly SmartProperty<Double, GainOffsetFunction> s_gain =
            CreateProperty((GainOffsetFunction function) => function.Gain, new PersistedDoubleData<GainOffsetFunction>(
                                                                               (function, gain) => function.OnGainChanged(EventArgs.Empty)));

        private static readonly SmartProperty<Double, GainOffsetFunction> s_offset =
            CreateProperty((GainOffsetFunction function) => function.Offset, new PersistedDoubleData<GainOffsetFunction>(
                                                                            (function, offset) => function.OnOffsetChanged(EventArgs.Empty)));

        private static readonly SmartProperty<Boolean, GainOffsetFunction> s_applyOffsetBeforeGain =
            CreateProperty((GainOffsetFunction function) => function.ApplyOffsetBeforeGain, new PersistedBooleanData<GainOffsetFunction>(
                                                                                             (function, applyOffsetBeforeGain) =>
                                                                                             function.OnApplyOffsetBeforeGainChanged(EventArgs.Empty)));

        /// <summary>
        /// The lambda's second parameter (invertInput) is the new flag value and goes unused. The
        /// callback is OnInvertGainChanged, which also revalidates the gain.
        /// </summary>
        private static readonly SmartProperty<Boolean, GainOffsetFunction> s_invertGain =
            CreateProperty((GainOffsetFunction function) => function.InvertGain, new PersistedBooleanData<GainOffsetFunction>(
                                                                                     (function, invertInput) => function.OnInvertGainChanged(EventArgs.Empty)));

        internal GainOffsetFunction(Func<Channels.ChannelKey> getKeyInput)
            : base(getKeyInput) {
            // The gain starts at 1 instead of the Double default of 0. This keeps a new function
            // from zeroing its input and avoids the zero-gain error if InvertGain is turned on
            // later.
            s_gain.SetValue(this, 1.0);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            // The version is checked before anything else is read, so a stream that is too new
            // fails before it changes any state.
            var persistedVersion = reader.ReadInt32();
            if(persistedVersion > s_currentVersion) {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            // Base data comes first, then the four values in the same order Serialize writes them.
            // The binary stream has no field markers, so any change to this order corrupts older
            // data.
            base.Deserialize(reader);

            s_gain.Read(this, reader);
            s_offset.Read(this, reader);
            s_applyOffsetBeforeGain.Read(this, reader);
            s_invertGain.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            // The version goes before the base data, matching where Deserialize expects it.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_gain.Write(this, writer);
            s_offset.Write(this, writer);
            s_applyOffsetBeforeGain.Write(this, writer);
            s_invertGain.Write(this, writer);
        }

        /// <summary>
        /// Gets or sets the linear coefficient multiplying each raw input to this channel.
        /// </summary>
        /// <exception cref="NotEditableException">This object cannot be modified.</exception>
        public Double Gain {
            get {
                return s_gain.GetValue(this);
            }
            set {
                // A locked object throws here, and the stored value and events are left untouched.
                if(LockedByParent) {
                    throw new NotEditableException();
                }
                s_gain.SetValue(this, value);
            }
        }

        /// <summary>
        /// Fired when the value of the <see cref="Gain"/> property changes.
        /// </summary>
        public event EventHandler GainChanged;

        private void OnGainChanged(EventArgs e) {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            var gainChanged = GainChanged;
            if(gainChanged != null) {
                gainChanged(this, e);
            }
        }

        /// <summary>
        /// Gets or sets the DC offset that is added to each input of this channel.
        /// </summary>
        /// <exception cref="NotEditableException">This object cannot be modified.</exception>
        public Double Offset {
            get {
                return s_offset.GetValue(this);
            }
            set {
                if(LockedByParent) {
                    throw new NotEditableException();
                }
                s_offset.SetValue(this, value);
            }
        }

        /// <summary>
        /// Fired when the value of the <see cref="Offset"/> property changes.
        /// </summary>
        public event EventHandler OffsetChanged;

        private void OnOffsetChanged(EventArgs e) {
            var offsetChanged = OffsetChanged;
            if(offsetChanged != null) {
                offsetChanged(this, e);
            }
        }

        /// <summary>
        /// Gets or sets a flag indicating whether the offset is applied before (true) or after (false) the gain.
        /// </summary>
        /// <exception cref="NotEditableException">This object cannot be modified.</exception>
        public Boolean ApplyOffsetBeforeGain {
            get {
                return s_applyOffsetBeforeGain.GetValue(this);
            }
            set {
                if(LockedByParent) {
                    throw new NotEditableException();
                }
                s_applyOffsetBeforeGain.SetValue(this, value);
            }
        }

        /// <summary>
        /// Fired when the value of the <see cref="ApplyOffsetBeforeGain"/> property changes.
        /// </summary>
        public event EventHandler ApplyOffsetBeforeGainChanged;

        private void OnApplyOffsetBeforeGainChanged(EventArgs e) {
            var applyOffsetBeforeGainChanged = ApplyOffsetBeforeGainChanged;
            if(applyOffsetBeforeGainChanged != null) {
                applyOffsetBeforeGainChanged(this, e);
            }
        }

        /// <summary>
        /// Gets or sets a flag indicating whether the gain is applied as (value*gain) or (value/gain).
        /// </summary>
        /// <exception cref="NotEditableException">This object cannot be modified.</exception>
        public Boolean InvertGain {
            get {
                return s_invertGain.GetValue(this);
            }
            set {
                if(LockedByParent) {
                    throw new NotEditableException();
                }
                s_invertGain.SetValue(this, value);
            }
        }

        /// <summary>
        /// Fired when the value of the <see cref="InvertGain"/> property changes.
        /// </summary>
        public event EventHandler InvertGainChanged;

        private void OnInvertGainChanged(EventArgs e) {
            var invertedgainChanged = InvertGainChanged;
            if(invertedgainChanged != null) {
                invertedgainChanged(this, e);
            }

            // Gain validation is affected by inversion.
            s_gain.Revalidate(this);
        }

        /// <inheritdoc/>
        protected override String GetUriTypeName() {
            return "GainOffset";
        }

        /// <inheritdoc/>
        public override Boolean UsesRegisters() {
            return false;
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
        protected override MathNode BuildEvaluationTree() {
            // The channel node takes its name from the input key and its data type from the
            // channel that the key resolves to in the owning Setup.
            var inputKey = GetKeyInput();
            var input = new ChannelNode {Name = inputKey.Name};
            var channel = Setup.ResolveResource(inputKey) as Channels.Channel;
            if(channel != null) {
                input.DataType = channel.DataType.AsTypeCode();
            } else {
                // The `as` cast yields null both for an unresolved key and for a resource that is
                // not a Channel, so both cases end here.
                throw new NotSupportedException();
            }

            var gain = new ConstNode(Gain);
            var offset = new ConstNode(Offset);
            // The four flag combinations give these results for input 5, gain 2 and offset 3. Not
            // inverted, offset first: (5+3)*2 = 16. Not inverted, offset after: 5*2+3 = 13.
            // Inverted, offset first: (5+3)/2 = 4. Inverted, offset after: 5/2+3 = 5.5.
            MathNode result = input;
            if(InvertGain) {
                if(ApplyOffsetBeforeGain) {
                    result = new BinaryNode(result, offset, MathOperator.Plus);
                    result = new BinaryNode(result, gain, MathOperator.Divide);
                } else {
                    result = new BinaryNode(result, gain, MathOperator.Divide);
                    result = new BinaryNode(result, offset, MathOperator.Plus);
                }
            } else {
                if(ApplyOffsetBeforeGain) {
                    result = new BinaryNode(result, offset, MathOperator.Plus);
                    result = new BinaryNode(result, gain, MathOperator.Multiply);
                } else {
                    result = new BinaryNode(result, gain, MathOperator.Multiply);
                    result = new BinaryNode(result, offset, MathOperator.Plus);
                }
            }
            // The caller takes ownership of the returned tree and must dispose it.
            return result;
        }

        /// <inheritdoc/>
        protected override void OnValidate() {
            base.OnValidate();

            // Earlier gain errors are cleared first so a fixed problem does not linger. Only a
            // zero gain under inversion, which would divide by zero, is reported again.
            ClearErrorsForProperty(s_gain);
            if(InvertGain && Gain == 0.0) {
                AddErrorForProperty(s_gain, new ValidationResult(this, FunctionsResources.GainCannotBeZeroIfInverted, ValidationSeverity.Error));
            }

            // All properties are announced as changed after the error list is rebuilt, so bound
            // views pick up both added and cleared errors.
            OnAllPropertiesChanged();
        }
    }
}
