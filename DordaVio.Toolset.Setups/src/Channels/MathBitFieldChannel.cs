/*
 * Defines a bit-field channel whose value is computed from other channels. Each bit field's
 * entries carry evaluators, and their expression trees are combined into one MathNode tree. The
 * channels those evaluators read are tracked as a collection of per-input objects that carry rate
 * limits. UpdateInputs syncs that collection with the evaluators and raises change events, and
 * removed input objects are cached by key so a re-added key gets its old settings back. Timing
 * comes either from a fixed rate, which pins a hidden creation requirement to that rate, or from
 * one key input that must be among the consumed channels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using DordaVio.Calibration;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents a BitFieldChannel that is calculated from the values of other Channels.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class MathBitFieldChannel : BitFieldChannel, IMathNodeProvider
    {
        /// <summary>
        /// Highest persisted format this class writes and accepts; Deserialize rejects any larger
        /// version number.
        /// </summary>
        private const Int32 s_currentVersion = 2;
        /// <summary>
        /// Rate mode property; its change callback raises RateModeChanged, which also notifies
        /// input information and system evaluation listeners.
        /// </summary>
        private static readonly SmartProperty<MathChannelRateMode, MathBitFieldChannel> s_rateMode =
            CreateProperty(c => c.RateMode,
                           new EnumData<MathBitFieldChannel, MathChannelRateMode>(
                               (channel, mode) => channel.OnRateModeChanged(EventArgs.Empty)));
        /// <summary>
        /// Fixed rate value, persisted as an integer; each change raises RateChanged.
        /// </summary>
        private static readonly SmartProperty<Int32, MathBitFieldChannel> s_rate =
            CreateProperty(c => c.Rate,
                           new PersistedIntegerData<MathBitFieldChannel>((channel, rate) => channel.OnRateChanged(EventArgs.Empty)));
        /// <summary>
        /// Key input property; its change callback raises KeyInputChanged, which also signals input
        /// information and protection changes.
        /// </summary>
        private static readonly SmartProperty<ChannelKey, MathBitFieldChannel> s_keyInput =
            CreateProperty(c => c.KeyInput,
                           new ResourceKeyData<MathBitFieldChannel, ChannelKey>((channel, input) => channel.OnKeyInputChanged(EventArgs.Empty)));
        /// <summary>
        /// Hidden creation requirement. Its Key follows the channel name, its Minimum and Maximum
        /// follow Rate, and its RateConstraintsApply flag is true only in FixedRate mode.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, MathBitFieldChannel> s_creationRequirement =
            CreateHiddenProperty<ChannelRequirement, MathBitFieldChannel>(new SmartPropertyData<MathBitFieldChannel, ChannelRequirement>());
        /// <summary>
        /// Hidden requirement naming the math channels core functionality; the constructor sets it
        /// and nothing here changes it afterwards.
        /// </summary>
        private static readonly SmartProperty<CoreFunctionalityRequirement, MathBitFieldChannel> s_mathChannelFunctionalityRequirement =
            CreateHiddenProperty<CoreFunctionalityRequirement, MathBitFieldChannel>(new SmartPropertyData<MathBitFieldChannel, CoreFunctionalityRequirement>());
        /// <summary>
        /// Persisted input collection; the constructor sets it up with OnChannelInputsChanged as
        /// its change callback.
        /// </summary>
        private static readonly SmartProperty<BitFieldChannelMathInputDataCollection, MathBitFieldChannel> s_channelInputs =
            CreateProperty(c => c.ChannelInputs, new PersistedCollectionData<MathBitFieldChannel, BitFieldChannelMathInputDataCollection, BitFieldChannelMathInputData>());
        /// <summary>
        /// Shared comparer, so key lookups, dictionaries and Contains checks in this class all
        /// match channel keys the same way.
        /// </summary>
        private static readonly ResourceKeyComparer<ChannelKey> s_channelInputComparer = ResourceKeyComparer<ChannelKey>.Default;
        /// <summary>
        /// Holds input objects removed from ChannelInputs, keyed by channel.
        /// CreateMathInputDataFromChannelKey hands each one back once and removes it from here.
        /// </summary>
        private readonly Dictionary<ChannelKey, BitFieldChannelMathInputData> m_previousChannelInputData = new Dictionary<ChannelKey, BitFieldChannelMathInputData>(ResourceKeyComparer<ChannelKey>.Default);

        /// <summary>
        /// Initializes a new instance of the <see cref="MathBitFieldChannel"/> class.
        /// </summary>
        public MathBitFieldChannel()
            : base(true)
        {
            // The collection reports each change to OnChannelInputsChanged, which is what fills
            // the reuse cache.
            s_channelInputs.SetValue(this, new BitFieldChannelMathInputDataCollection(OnChannelInputsChanged));
            // The requirement starts with no key; OnNameChanged later sets its key from the
            // channel name.
            s_creationRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
            s_mathChannelFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement{ Key = new CoreFunctionalityKey(CoreFunctionality.MathChannels)});

            // A new channel starts in KeyInput mode, so rate constraints are off and Rate is left
            // alone. This avoids the Setup lookup that ApplyRateMode makes in FixedRate mode.
            ApplyRateMode(MathChannelRateMode.KeyInput);
        }

        /// <summary>
        /// Performs deserialization.
        /// </summary>
        /// <param name="reader">The reader.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version is read before the base data, mirroring Serialize, so an unknown format
            // is rejected before anything is read into the channel.
            Int32 version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            // The read order of rate, key input, rate mode and inputs must match the write order
            // in Serialize, or later values are read from the wrong bytes.
            s_rate.Read(this, reader);
            s_keyInput.Read(this, reader);
            s_rateMode.Read(this, reader);
            s_channelInputs.Read(this, reader);
            // The loaded inputs are new objects, so they are hooked to notify this channel.
            foreach (BitFieldChannelMathInputData input in ChannelInputs)
            {
                HookUpChannelMathInputDataNotifications(input);
            }

            // Derived state is rebuilt from the loaded values: first the requirement bounds from
            // the rate, then the constraint flag from the mode. In FixedRate mode with a stored
            // rate of 0, ApplyRateMode replaces it with the first system rate.
            UpdateRateRequirements(s_rate.GetValue(this));
            ApplyRateMode(s_rateMode.GetValue(this));

            // Last, the loaded inputs are synced with the keys the evaluators currently read, so
            // inputs no longer consumed are dropped and missing ones are added.
            UpdateInputs();
        }

        /// <summary>
        /// Performs serialization.
        /// </summary>
        /// <param name="writer">The writer.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version is written before the base data so Deserialize can check it first.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_rate.Write(this, writer);
            s_keyInput.Write(this, writer);
            s_rateMode.Write(this, writer);
            s_channelInputs.Write(this, writer);
        }

        #region KeyInput

        /// <summary>
        /// If the RateMode is KeyInput, this indicates the input from which the timing will be derived.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public ChannelKey KeyInput
        {
            get { return s_keyInput.GetValue(this); }
            set
            {
                // Edits are refused while the channel is not editable, as in the other setters.
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                s_keyInput.SetValue(this, value);
            }
        }

        /// <summary>
        /// Fired when the KeyInput has changed.
        /// </summary>
        public event EventHandler KeyInputChanged;

        /// <summary>
        /// Raises the <see cref="KeyInputChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnKeyInputChanged(EventArgs e)
        {
            if (KeyInputChanged != null)
            {
                KeyInputChanged(this, e);
            }
            // A new key input also changes what the channel reports to math consumers, and it may
            // change IsProtected.
            OnInputInformationChanged(EventArgs.Empty);
            OnIsProtectedChanged(EventArgs.Empty);
        }

        #endregion

        #region RateMode

        /// <summary>
        /// The mode used to determine the rate of this Channel.
        /// </summary>
        public MathChannelRateMode RateMode
        {
            get { return s_rateMode.GetValue(this); }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                // Setting the current mode again does nothing, so no undo step is recorded and no
                // event is raised.
                if (value != s_rateMode.GetValue(this))
                {
                    // Both steps share one undo token, so a default rate assigned by ApplyRateMode
                    // is undone together with the mode change.
                    using (GetUndoToken("Rate Mode Changed"))
                    {
                        s_rateMode.SetValue(this, value);
                        ApplyRateMode(value);
                    }
                }
            }
        }

        /// <summary>
        /// Fired when the RateMode has changed.
        /// </summary>
        public event EventHandler RateModeChanged;

        /// <summary>
        /// Raises the <see cref="RateModeChanged"/> event.
        /// </summary>
        /// <param name="args">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnRateModeChanged(EventArgs args)
        {
            if (RateModeChanged != null)
            {
                RateModeChanged(this, args);
            }
            OnInputInformationChanged(EventArgs.Empty);
            OnMustBeEvaluatedOnSystemChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Applies the selected RateMode, validating input.
        /// </summary>
        /// <param name="rateMode">The new RateMode.</param>
        private void ApplyRateMode(MathChannelRateMode rateMode)
        {
            // Rate constraints apply only in FixedRate mode; KeyInput mode leaves the stored Rate
            // as it is.
            Boolean applyRateConstraints = rateMode == MathChannelRateMode.FixedRate;
            if(applyRateConstraints && Rate == 0)
            {
                // A zero rate is replaced by the first of the device's system rates. The
                // assignment goes through the Rate setter, so KeyInput is cleared and the
                // requirement bounds are updated too. This path needs a Setup and an editable
                // channel.
                Rate = Setup.DeviceParameters.SystemRates.First();
            }
            // The flag is written on the requirement object already stored; no new requirement is
            // created.
            s_creationRequirement.GetValue(this).RateConstraintsApply = applyRateConstraints;
        }

        #endregion

        #region Rate

        /// <summary>
        /// If the RateMode is FixedRate, this indicates the rate that is used.
        /// </summary>
        public Int32 Rate
        {
            get { return s_rate.GetValue(this); }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                // Only a real change opens an undo step and updates the requirement.
                if (s_rate.GetValue(this) != value)
                {
                    using (GetUndoToken(ChannelResources.SetRateUndoToken))
                    {
                        s_rate.SetValue(this, value);
                        // A fixed rate and a key input exclude each other, so a new rate clears
                        // the key input inside the same undo step.
                        KeyInput = null;

                        UpdateRateRequirements(value);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the rate requirements.
        /// </summary>
        /// <param name="value">The value.</param>
        private void UpdateRateRequirements(Int32 value)
        {
            // Minimum and Maximum are both set to the rate, so the requirement allows exactly that
            // rate; a rate of 100 gives the range 100 to 100.
            ChannelRequirement req = s_creationRequirement.GetValue(this);
            req.Minimum = value;
            req.Maximum = value;
        }

        /// <summary>
        /// Fired when the Rate has changed.
        /// </summary>
        public event EventHandler RateChanged;

        /// <summary>
        /// Raises the <see cref="RateChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnRateChanged(EventArgs e)
        {
            if (RateChanged != null)
            {
                RateChanged(this, e);
            }
        }

        #endregion

        /// <summary>
        /// Indicates whether this element has dependants that are protected or otherwise need to exist.
        /// </summary>
        public override Boolean IsProtected
        {
            get
            {
                Boolean isProtected = base.IsProtected;
                // The keys come from ConsumedChannelsAndRates, which is built from ChannelInputs,
                // so the result follows the synced input collection. Setup must not be null here.
                foreach (ChannelKey key in ((IMathNodeProvider)this).ConsumedChannelsAndRates.Keys)
                {
                    Channel channel = Setup.ResolveResource<Channel>(key);
                    // One protected input channel is enough to stop the search; keys that don't
                    // resolve are skipped.
                    if (channel != null && channel.IsProtected)
                    {
                        isProtected = true;
                        break;
                    }
                }
                return isProtected;
            }
        }

        /// <summary>
        /// Performs validation.
        /// </summary>
        protected override void OnValidate()
        {
            // Errors from the previous run are cleared first, so a problem that has been corrected
            // doesn't keep its message.
            this.ClearErrorsForProperty(s_rate);
            this.ClearErrorsForProperty(s_keyInput);

            base.OnValidate();

            // Only the property that matters for the current mode is checked.
            switch (RateMode)
            {
                case MathChannelRateMode.FixedRate:
                    // Checks Rate against the allowed rates, with no extra rates admitted.
                    RateValidator<MathBitFieldChannel> rateValidator = new RateValidator<MathBitFieldChannel>(RateValidationAdditionalRates.None);
                    ValidationResult result = rateValidator.Validate(this, Rate);
                    if (result != null)
                    {
                        AddErrorForProperty(s_rate, result);
                    }
                    break;
                case MathChannelRateMode.KeyInput:
                    // With no consumed inputs, a missing key input is not an error. It becomes a
                    // critical error once any input is consumed.
                    if (KeyInput == null)
                    {
                        if (((IMathNodeProvider)this).ConsumedChannelsAndRates.Any())
                        {
                            AddErrorForProperty(s_keyInput, new ValidationResult(this, ChannelResources.MathBitFieldChannelNeedToSpecifyKeyInput, ValidationSeverity.Critical));
                        }
                    }
                    else
                    {
                        // The key input must match one of the consumed channels under the shared
                        // comparer; otherwise a critical error is added.
                        if(!((IMathNodeProvider)this).ConsumedChannelsAndRates.Keys.Any(channel => ResourceKeyComparer<ChannelKey>.Default.Equals(channel, KeyInput)))
                        {
                            AddErrorForProperty(s_keyInput, new ValidationResult(this, ChannelResources.MathBitFieldChannelKeyInputMustBeChannelInput, ValidationSeverity.Critical));
                        }
                    }
                    break;
                default:
                    // Any mode value other than the two known modes throws.
                    throw new UnexpectedEnumValueException("RateMode", (Int32)RateMode, typeof(MathChannelRateMode));
            }
        }

        /// <summary>
        /// Updates the key of the creation requirement and raises the NameChanged event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected override void OnNameChanged(EventArgs e)
        {
            ChannelRequirement key = s_creationRequirement.GetValue(this);
            // The null check covers a call made before the constructor has stored the requirement.
            if (key != null)
            {
                String name = Name;
                // A null or empty name leaves the requirement with no key.
                key.Key = String.IsNullOrEmpty(name) ? null : new ChannelKey(name);
            }

            base.OnNameChanged(e);
        }

        #region IMathNodeProvider Members

        Boolean IMathNodeProvider.MustBeEvaluatedOnSystem()
        {
            // Only a fixed-rate channel must be computed on the system; OnRateModeChanged raises
            // the matching change event.
            return RateMode == MathChannelRateMode.FixedRate;
        }

        event EventHandler IMathNodeProvider.MustBeEvaluatedOnSystemChanged
        {
            // The explicit interface events are backed by the private events declared at the end
            // of the class.
            add { m_mustBeEvaluatedOnSystemChanged += value; }
            remove { m_mustBeEvaluatedOnSystemChanged -= value; }
        }

        private void OnMustBeEvaluatedOnSystemChanged(EventArgs e)
        {
            if (m_mustBeEvaluatedOnSystemChanged != null)
            {
                m_mustBeEvaluatedOnSystemChanged(this, e);
            }
        }

        MathNode IMathNodeProvider.GetEvaluationTree()
        {
            MathNode rootNode = null;

            foreach (BitField bitField in BitFields)
            {
                Boolean isSingleEntryToggle = false;
                Int32 rightShift = 0;
                // A field with one entry and a single-bit mask is a toggle. Its evaluator result
                // is shifted left to the bit position instead of being multiplied by the entry
                // value. For example, mask 0x8 leaves rightShift at 3 and mask at 0x1.
                if (bitField.Entries.Count == 1)
                {
                    UInt32 mask = bitField.Bitmask;
                    // The loop counts trailing zero bits. A mask of 0 exits at once and is then
                    // not treated as a toggle.
                    while (mask != 0 && (mask & 0x1) == 0)
                    {
                        ++rightShift;
                        mask >>= 1;
                    }
                    // A mask with more than one set bit is not a toggle: 0x6 leaves 0x3. A mask of
                    // 0x1 is a toggle with a shift of 0, so no shift node is added.
                    isSingleEntryToggle = mask == 0x1;
                }

                MathNode bitFieldNode = null;
                foreach (MathBitFieldEntry entry in bitField.Entries)
                {
                    MathBitFieldEntryEvaluator evaluator = entry.Evaluator;
                    if (evaluator != null)
                    {
                        MathNode entryNode = evaluator.GetEvaluationTree();
                        if (isSingleEntryToggle)
                        {
                            if (rightShift != 0)
                            {
                                entryNode = new BinaryNode(entryNode, new ConstNode(rightShift), MathOperator.LeftShift);
                            }
                        }
                        else
                        {
                            // Outside a toggle, the entry's value is multiplied by the evaluator
                            // result; a result of 1 with Value 5 gives 5.
                            entryNode = new BinaryNode(new ConstNode(entry.Value), entryNode, MathOperator.Multiply);
                        }

                        if (bitFieldNode == null)
                        {
                            bitFieldNode = entryNode;
                        }
                        else
                        {
                            // Later entries are chained as If(previous == 0, entry, previous), so
                            // earlier entries win whenever they give a non-zero result. For
                            // entries A then B the node is If(A == 0, B, A).
                            bitFieldNode = new NaryNode(MathOperator.If, 3)
                            {
                                MathNodeList = { new BinaryNode(bitFieldNode, new ConstNode(0), MathOperator.Equal), entryNode, bitFieldNode }
                            };
                        }
                    }
                }

                // Fields are combined with a bitwise OR, so they are assumed to occupy disjoint
                // bits. A field with no entry that has an evaluator is left out.
                if (bitFieldNode != null)
                {
                    rootNode = rootNode == null ? bitFieldNode : new BinaryNode(rootNode, bitFieldNode, MathOperator.BitwiseOr);
                }
            }

            // A channel with no field holding an evaluator evaluates to the constant 0.
            return rootNode ?? new ConstNode(0);
        }

        ChannelKey IMathNodeProvider.GetKeyInput()
        {
            ChannelKey keyInput = null;
            // The key input is reported only in KeyInput mode; in FixedRate mode the result is
            // null even if KeyInput still holds a key.
            if (RateMode == MathChannelRateMode.KeyInput)
            {
                keyInput = KeyInput;
            }
            return keyInput;
        }

        private void PopulateChannelInputs()
        {
            BitFieldChannelMathInputDataCollection inputs = s_channelInputs.GetValue(this);
            // Only the keys of this dictionary are used here; its rate values are ignored.
            IDictionary<ChannelKey, Int32> channelsInputsAndRates = GetConsumedChannelsAndRates();    
            
            // The collection is rebuilt from the consumed channels. The items are removed one by
            // one, so each goes through OnChannelInputsChanged into the reuse cache, and
            // CreateMathInputDataFromChannelKey then returns the same objects, keeping their
            // settings.
            inputs.RemoveItems(inputs.ToList());
            foreach (KeyValuePair<ChannelKey, Int32> channelInputAndRate in channelsInputsAndRates)
            {
                // A reused input is the same object as before, so its event hooks stay attached.
                BitFieldChannelMathInputData mathInputData = CreateMathInputDataFromChannelKey(channelInputAndRate.Key);
                inputs.Add(mathInputData);
            }
        }

        private IDictionary<ChannelKey, Int32> GetConsumedChannelsAndRates()
        {
            // Collects each distinct key read by any entry evaluator across all fields; entries
            // without an evaluator are skipped.
            Dictionary<ChannelKey, Int32> channels = new Dictionary<ChannelKey, Int32>(s_channelInputComparer);
            foreach (BitField bitField in BitFields)
            {
                foreach (MathBitFieldEntry entry in bitField.Entries)
                {
                    MathBitFieldEntryEvaluator evaluator = entry.Evaluator;
                    if (evaluator != null)
                    {
                        foreach (ChannelKey keys in entry.Evaluator.GetChannelInputs())
                        {
                            if (!channels.ContainsKey(keys))
                            {
                                // A key seen again, as judged by the shared comparer, is skipped.
                                // Each key gets Int32.MaxValue, and the callers in this class use
                                // only the keys.
                                channels.Add(keys, Int32.MaxValue);
                            }
                        }
                    }
                }
            }

            return channels;
        }

        IDictionary<ChannelKey, Int32> IMathNodeProvider.ConsumedChannelsAndRates
        {
            // The rates come from the input objects' limit settings through the overridable
            // GetChannelInputInformation, not from the evaluators.
            get { return new ReadOnlyDictionary<ChannelKey, Int32>(GetChannelInputInformation()); }
        }

        event EventHandler IMathNodeProvider.InputInformationChanged
        {
            add { m_inputInformationChanged += value; }
            remove { m_inputInformationChanged -= value; }
        }

        /// <summary>
        /// Raises the <see cref="IMathNodeProvider.InputInformationChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnInputInformationChanged(EventArgs e)
        {
            if (m_inputInformationChanged != null)
            {
                m_inputInformationChanged(this, e);
            }
        }

        #endregion

        #region Channel Inputs

        /// <summary>
        /// The order matters. UpdateChannelInputs unhooks dropped inputs and hooks new ones,
        /// PopulateChannelInputs then rebuilds the collection from the consumed keys, and only
        /// after that are listeners told that input information and protection may have changed.
        /// </summary>
        internal void UpdateInputs()
        {
            UpdateChannelInputs();
            PopulateChannelInputs();
            OnInputInformationChanged(EventArgs.Empty);
            OnIsProtectedChanged(EventArgs.Empty);
        }

        private BitFieldChannelMathInputData CreateMathInputDataFromChannelKey(ChannelKey key)
        {
            BitFieldChannelMathInputData data;
            // A cached object is handed out once and then removed, so one object is never placed
            // in the collection twice from the cache.
            if (m_previousChannelInputData.TryGetValue(key, out data))
            {
                m_previousChannelInputData.Remove(key);
            }
            else
            {
                // A key with no cached object gets a new input with default settings.
                data = new BitFieldChannelMathInputData(key);
            }
            return data;
        }

        private void HookUpChannelMathInputDataNotifications(BitFieldChannelMathInputData data)
        {
            // Any change to an input's rate-limit settings is reported as an input information
            // change of this channel.
            data.LimitRateChanged += data_Changed;
            data.MaximumRateChanged += data_Changed;
            data.UseMaximumRateOfChannelChanged += data_Changed;
        }

        private void UnHookChannelMathInputDataNotifications(BitFieldChannelMathInputData data)
        {
            data.LimitRateChanged -= data_Changed;
            data.MaximumRateChanged -= data_Changed;
            data.UseMaximumRateOfChannelChanged -= data_Changed;
        }

        private void data_Changed(Object sender, EventArgs e)
        {
            OnInputInformationChanged(EventArgs.Empty);
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected virtual IDictionary<ChannelKey, Int32> GetChannelInputInformation()
        {
            // There is one entry per input. Dictionary.Add throws on a repeated key, so
            // ChannelInputs must hold each channel once; UpdateChannelInputs keeps this by adding
            // only missing keys.
            Dictionary<ChannelKey, int> channels = new Dictionary<ChannelKey, int>(s_channelInputComparer);
            foreach (BitFieldChannelMathInputData input in ChannelInputs)      
            {
                // Rate rule: with no limit the rate is Int32.MaxValue. With a limit that uses the
                // channel's maximum, it is the resolved channel's MaximumRate, or Int32.MaxValue
                // if the key doesn't resolve. Otherwise it is the input's own MaximumRate.
                if (input.LimitRate)
                {
                    if (input.UseMaximumRateOfChannel)
                    {
                        Channel channel = Setup.ResolveResource(input.Channel) as Channel;
                        channels.Add(input.Channel, channel != null ? channel.MaximumRate : Int32.MaxValue);
                    }
                    else
                    {
                        channels.Add(input.Channel, input.MaximumRate);
                    }
                }
                else
                {
                    channels.Add(input.Channel, Int32.MaxValue);
                }
            }
            return new ReadOnlyDictionary<ChannelKey, Int32>(channels);
        }

        /// <summary>
        /// Gets a <see cref="BitFieldChannelMathInputDataCollection"/> that contains the inputs.
        /// </summary>
        public BitFieldChannelMathInputDataCollection ChannelInputs
        {
            get { return s_channelInputs.GetValue(this); }
        }

        private void OnChannelInputsChanged(NotifyCollectionChangedEventArgs args)
        {
            // Removed items are cached by channel key. If the key is already cached, the earlier
            // object stays and the new one is not stored.
            if (args.OldItems != null)
            {
                foreach (BitFieldChannelMathInputData item in args.OldItems)
                {
                    ChannelKey channel = item.Channel;
                    if (!m_previousChannelInputData.ContainsKey(channel))
                    {
                        m_previousChannelInputData.Add(channel, item);
                    }
                }
            }

            // Every change, additions included, requests revalidation of all inputs now in the
            // collection.
            MarkChannelInputsForRevalidation();
        }

        /// <summary>
        /// Marks all of the ChannelInputs for revalidation.
        /// </summary>
        protected void MarkChannelInputsForRevalidation()
        {
            Setup setup = Setup;
            // Without a Setup, nothing is revalidated.
            if (setup != null)
            {
                foreach (BitFieldChannelMathInputData data in ChannelInputs)
                {
                    setup.Revalidate(data);
                }
            }
        }

        private void UpdateChannelInputs()
        {
            IEnumerable<ChannelKey> consumedChannelsAndRates = GetConsumedChannelsAndRates().Keys;
            List<BitFieldChannelMathInputData> itemsToAdd = new List<BitFieldChannelMathInputData>();
            // Removals are collected first, because the collection can't be changed while it is
            // being enumerated.
            foreach (BitFieldChannelMathInputData inputData in ChannelInputs)
            {
                if (!consumedChannelsAndRates.Contains(inputData.Channel, s_channelInputComparer))
                {
                    // A dropped input is unhooked before removal. The removal still caches it
                    // through OnChannelInputsChanged, and it is hooked again if it is reused
                    // below.
                    UnHookChannelMathInputDataNotifications(inputData);
                    itemsToAdd.Add(inputData);
                }
            }
            // All dropped inputs are removed in one call, and each one reaches the reuse cache
            // through the change callback.
            ChannelInputs.RemoveItems(itemsToAdd);
            // The same list is then reused to gather the inputs to add.
            itemsToAdd.Clear();

            foreach (ChannelKey input in consumedChannelsAndRates)
            {
                // Linear search per key using the shared comparer.
                Boolean present = ChannelInputs.Any(inputData => s_channelInputComparer.Equals(inputData.Channel, input));
                if (!present)
                {
                    BitFieldChannelMathInputData data = CreateMathInputDataFromChannelKey(input);
                    // New and reused inputs are hooked before they enter the collection, so their
                    // later setting changes are reported.
                    HookUpChannelMathInputDataNotifications(data);
                    itemsToAdd.Add(data);
                }
            }
            ChannelInputs.AddItems(itemsToAdd);
        }

        /// <summary>
        /// Fired when the input information has changed.
        /// </summary>
        private event EventHandler m_inputInformationChanged;

        /// <summary>
        /// Fired when whether this Channel must be evaluated on the system has changed.
        /// </summary>
        private event EventHandler m_mustBeEvaluatedOnSystemChanged;

        #endregion
    }
}
