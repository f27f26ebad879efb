namespace DordaVio.Toolset.Setups.Channels
{
    using DordaVio.Toolset.Libraries;
    using DordaVio.Toolset.Setups.Functions;
    using DordaVio.Toolset.Setups.Interfaces;
    using DordaVio.Toolset.Setups.Validators;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The <see cref="MathChannel"/> class represents a channel that retrieves its samples by applying a mathematical function to some
    /// other input. The function can use as many different inputs as it like.
    /// </summary>
	[SuppressMessage(
       "Microsoft.Maintainability",
       "CA1506:AvoidExcessiveClassCoupling",
       Justification = "This will disappear once more interfaces are introduced.")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class MathChannel : BaseMathChannel, IMathChannel
    {
        /// <summary>
        /// Denotes the object version number.
        /// </summary>
        private const int s_currentVersion = 2;

        /// <summary>
        /// Stores the category of this type of channel.
        /// </summary>
		public static readonly Guid LibraryCategory = new Guid("{B77D58CA-E5D7-4926-BED8-6B0A42B41219}");

        /// <summary>
        /// Backs the event handler for the <see cref="DescriptionChanged"/> event.
        /// </summary>
        private EventHandler descriptionChanged;

        /// <summary>
        /// Backs the event handler for the <see cref="GroupChanged"/> event.
        /// </summary>
        private EventHandler groupChanged;

        /// <summary>
        /// Backs the event handler for the <see cref="KeyInputChanged"/> event.
        /// </summary>
        private EventHandler keyInputChanged;

        /// <summary>
        /// Backs the event handler for the <see cref="RateModeChanged"/> event.
        /// </summary>
        private EventHandler rateModeChanged;

        /// <summary>
        /// Backs the event handler for the <see cref="RateChanged"/> event.
        /// </summary>
        private EventHandler rateChanged;

        /// <summary>
        /// Stores the metadata for the <see cref="Description"/> property.
        /// </summary>
		private static readonly SmartProperty<string, MathChannel> s_description = SetupElement.CreateProperty<string, MathChannel>(channel => channel.Description, new PersistedStringData<MathChannel>((channel, description) => channel.OnDescriptionChanged(EventArgs.Empty)));

        /// <summary>
        /// Stores the metadata for the <see cref="RateMode"/> property.
        /// </summary>
		private static readonly SmartProperty<MathChannelRateMode, MathChannel> s_rateMode = SetupElement.CreateProperty<MathChannelRateMode, MathChannel>(channel => channel.RateMode, new EnumData<MathChannel, MathChannelRateMode>((channel, mode) => channel.OnRateModeChanged(EventArgs.Empty)));

        /// <summary>
        /// Stores the metadata for the creation requirement of this channel.
        /// </summary>
		private static readonly SmartProperty<ChannelRequirement, MathChannel> s_creationRequirement = SetupElement.CreateHiddenProperty<ChannelRequirement, MathChannel>(new SmartPropertyData<MathChannel, ChannelRequirement>());

        /// <summary>
        /// Stores the metadata for the <see cref="Rate"/> property.
        /// </summary>
		private static readonly SmartProperty<int, MathChannel> s_rate = SetupElement.CreateProperty<int, MathChannel>(channel => channel.Rate, new PersistedIntegerData<MathChannel>((channel, rate) => channel.OnRateChanged(EventArgs.Empty)));

        /// <summary>
        /// Stores the metadata for the <see cref="KeyInput"/> property.
        /// </summary>
		private static readonly SmartProperty<ChannelKey, MathChannel> s_keyInput = SetupElement.CreateProperty<ChannelKey, MathChannel>(channel => channel.KeyInput, new ResourceKeyData<MathChannel, ChannelKey>((channel, input) => channel.OnKeyInputChanged(EventArgs.Empty)));

        /// <summary>
        /// Stores the metadata for the <see cref="Function"/> property.
        /// </summary>
		private static readonly SmartProperty<EquationBasedFunction, MathChannel> s_function = SetupElement.CreateProperty<EquationBasedFunction, MathChannel>(channel => channel.Function, new SetupElementData<MathChannel, EquationBasedFunction>());

        /// <summary>
        /// Stores the metadata for the <see cref="Group"/> property.
        /// </summary>
		private static readonly SmartProperty<string, MathChannel> s_group = SetupElement.CreateProperty<string, MathChannel>(channel => channel.Group, new PersistedStringData<MathChannel>((channel, groupName) => channel.OnGroupChanged(EventArgs.Empty)));

        /// <summary>
        /// Used to avoid recursion when <see cref="MaximumCreationRate"/> is invoked.
        /// </summary>
		private bool m_calculatingMaxCreationRate;

        /// <summary>
        /// Stores a value for the valid number of variables.
        /// </summary>
		private static readonly List<string> s_validVariables = new List<string>() { "x" };

        /// <summary>
        /// Stores an empty list of variables.
        /// </summary>
		private static readonly List<string> s_noVariables = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MathChannel"/> class.
        /// </summary>
        public MathChannel()
        {
            // Starts as an empty string so Description is never null, matching the setter, which
            // turns null into an empty string.
            s_description.SetValue(this, string.Empty);

            // The requirement accepts any key and any known rate at first; ApplyRateMode and
            // UpdateRateRequirements narrow it later.
            ChannelRequirement creationRequirement = new ChannelRequirement(KeyValidation.None, FixedRequirements.None);
            s_creationRequirement.SetValue(this, creationRequirement);

            // The function starts with no variables. ResolveVariable maps only "x" to KeyInput,
            // and the function reads the key input through GetKeyInput, so in FixedRate mode it
            // sees null.
            EquationBasedFunction function = new EquationBasedFunction(
                s_noVariables,
                variable => ResolveVariable(variable),
                () => GetKeyInput());

            // The function must be stored before its handlers are attached and before
            // ApplyRateMode, because InitializeRate reads s_function.
            s_function.SetValue(this, function);
            function.InputsChanged += Function_InputsChanged;
            function.PreviewEquationChanged += Function_PreviewEquationChanged;

            // New channels default to KeyInput mode. Before initialization this only marks
            // matching inputs for rate data and turns off rate constraints on the creation
            // requirement.
            ApplyRateMode(MathChannelRateMode.KeyInput);
        }

        /// <summary>
        /// Invoked when this object should persist its data.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter"/> used to persist the data.</param>
        [SuppressMessage(
           "Microsoft.Design",
           "CA1062:Validate arguments of public methods",
           MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version is written first so Deserialize can reject newer data before reading
            // anything else.
            writer.Write(s_currentVersion);

            // Base data comes right after the version. Deserialize reads in the same order, so the
            // order of these writes must not change.
            base.Serialize(writer);

            s_description.Write(this, writer);
            s_rate.Write(this, writer);
            s_keyInput.Write(this, writer);
            s_rateMode.Write(this, writer);
            s_function.Write(this, writer);
            // Group was added in version 2 and is written last, so version 1 streams simply end
            // after the function.
            s_group.Write(this, writer);
        }

        /// <summary>
        /// Invoked when this object should restore its state from a <see cref="BinaryReader"/>.
        /// </summary>
        /// <param name="reader">The <see cref="BinaryReader"/> to load state from.</param>
        [SuppressMessage(
           "Microsoft.Design",
           "CA1062:Validate arguments of public methods",
           MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Version 1 streams have no group, and anything above s_currentVersion cannot be read,
            // so the version decides what follows.
            var version = reader.ReadInt32();

            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            s_description.Read(this, reader);
            s_rate.Read(this, reader);
            s_keyInput.Read(this, reader);
            s_rateMode.Read(this, reader);
            s_function.Read(this, reader);
            // For version 1 data there is no group field to read, so the default math channel
            // group is used instead.
            if (version > 1)
            {
                s_group.Read(this, reader);
            }
            else
            {
                s_group.SetValue(this, ChannelResources.DefaultMathChannelGroup);
            }

            // Property reads restore values without going through the setters, so the rate limits
            // and the rate mode side effects are reapplied here. Rate comes first so the
            // requirement bounds are set before the mode toggles RateConstraintsApply.
            UpdateRateRequirements(s_rate.GetValue(this));
            ApplyRateMode(s_rateMode.GetValue(this));
        }

        /// <summary>
        /// Exports the current instance to the specified <paramref name="writer"/>.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter"/> to write to.</param>
        public void Export(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // Null is checked here because the factory export receives the writer directly.
            SetupElementFactory<MathChannel>.Export(writer, this);
        }

        /// <summary>
        /// Resolves the specified variable to an appropriate <see cref="ChannelKey"/>.
        /// </summary>
        /// <param name="variable">The variable.</param>
        /// <returns>The resulting <see cref="ChannelKey"/>.</returns>
        private ChannelKey ResolveVariable(string variable)
        {
            ChannelKey input = null;
            // Only "x" resolves, and it resolves to KeyInput whatever the rate mode. Any other
            // name gives null.
            if (s_validVariables.Contains(variable))
            {
                input = KeyInput;
            }

            return input;
        }

		/// <summary>
        /// Gets the function that defines the equation of this <see cref="MathChannel"/>.
        /// </summary>
        /// <value>The <see cref="EquationBasedFunction"/> that describes this channel.</value>
		[SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
		public EquationBasedFunction Function
        {
            get
            {
                return s_function.GetValue(this);
            }
        }

        /// <summary>
        /// Gets or sets the description of this channel.
        /// </summary>
        /// <value>The description of this channel.</value>
        public string Description
        {
            get
            {
                return s_description.GetValue(this);
            }

            set
            {
                // A null value is stored as an empty string, so Description never returns null.
                if (IsEditable)
                {
                    if (value == null)
                    {
                        // Don't bother checking for changes since we know we're going to set a value that isn't null.
                        value = string.Empty;
                    }

                    s_description.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Raised when the <see cref="Description"/> property value changes.
        /// </summary>
        public event EventHandler DescriptionChanged
		{
			add
			{
				// A lock-free add. The combined delegate is published only if the field still
				// holds the snapshot, and the loop retries when another thread changed it in
				// between.
				EventHandler handler = this.descriptionChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Combine(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.descriptionChanged, newHandler, assumed);
				} while (handler != assumed);
			}

			remove
			{
				// A lock-free remove that uses the same compare-and-retry loop as the add.
				EventHandler handler = this.descriptionChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Remove(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.descriptionChanged, newHandler, assumed);
				} while (handler != assumed);
			}
		}

		/// <summary>
        /// Invoked when the value of the <see cref="Description"/> property changes.
        /// </summary>
        /// <remarks>
        /// This method also causes the <see cref="DescriptionChanged"/> event to
        /// be raised.
        /// </remarks>
        protected virtual void OnDescriptionChanged(EventArgs e)
        {
			// This reads the field twice, so a handler removed on another thread between the check
			// and the call could leave it null.
			if (this.descriptionChanged != null)
			{
				this.descriptionChanged(this, e);
			}
		}

		/// <summary>
        /// Gets or sets the group name of this <see cref="MathChannel"/>.
        /// </summary>
        /// <value>Holds the group name of this <see cref="MathChannel"/> instance.</value>
        public string Group
        {
            get
            {
                return s_group.GetValue(this);
            }

            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                    
                // Unlike Description, null is not normalized here, so Group can hold null.
                s_group.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when <see cref="Group"/> has changed.
        /// </summary>
        public event EventHandler GroupChanged
		{
			add
			{
				EventHandler handler = this.groupChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Combine(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.groupChanged, newHandler, assumed);
				} while (handler != assumed);
			}

			remove
			{
				EventHandler handler = this.groupChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Remove(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.groupChanged, newHandler, assumed);
				} while (handler != assumed);
			}
		}

		/// <summary>
        /// Invoked when <see cref="Group"/> has changed.
        /// </summary>
        /// <param name="args">An <see cref="EventArgs" /> object that provides the arguments for the event.</param>
        private void OnGroupChanged(EventArgs args)
        {
			if (this.groupChanged != null)
			{
				this.groupChanged(this, args);
			}
		}

		/// <summary>
        /// Gets or sets the key input of this <see cref="MathChannel"/>.
        /// </summary>
        /// <remarks>This property is only used when <see cref="RateMode"/> is <see cref="MathChannelRateMode.KeyInput"/>.</remarks>
        /// <value>The input channel used to determine the rate of this channel.</value>
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public ChannelKey KeyInput
        {
            get
            {
                return s_keyInput.GetValue(this);
            }

            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                ChannelKey currentKeyInput = s_keyInput.GetValue(this);
                // Setting the same key again, as judged by the resource key comparer, does
                // nothing: no undo entry is made and no rate data is touched.
                if (ResourceKeyComparer<ChannelKey>.Default.Equals(currentKeyInput, value))
                {
                    return;
                }

                // The rate data moves from the old input to the new one inside one undo token, so
                // a single undo reverts both the key and the rate flags.
                using (var token = GetUndoToken(ChannelResources.Undo_SetKeyInput))
                {
                    // The channel has been changed, so remove the old rate data.
                    var currentInput = ChannelInputs.SingleOrDefault(input => ResourceKeyComparer<ChannelKey>.Default.Equals(input.Channel, currentKeyInput));
                    if (currentInput != null)
                    {
                        currentInput.ConfigureRate(false);
                    }

                    s_keyInput.SetValue(this, value);

                    // Add the rate data for the new key.
                    if (value != null)
                    {
                        var newInput = ChannelInputs.FirstOrDefault(input => ResourceKeyComparer<ChannelKey>.Default.Equals(input.Channel, value));
                        if (newInput != null)
                        {
                            newInput.ConfigureRate(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the <see cref="KeyInput"/> property value changes.
        /// </summary>
        public event EventHandler KeyInputChanged
		{
			add
			{
				EventHandler handler = this.keyInputChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Combine(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.keyInputChanged, newHandler, assumed);
				} while (handler != assumed);
			}

			remove
			{
				EventHandler handler = this.keyInputChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Remove(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.keyInputChanged, newHandler, assumed);
				} while (handler != assumed);
			}
		}

		/// <summary>
        /// Invoked when the value of the <see cref="KeyInput"/> property changes.
        /// </summary>
        /// <remarks>
        /// This method also causes the <see cref="KeyInputChanged"/> event to
        /// be raised.
        /// </remarks>
        protected override void OnKeyInputChanged(EventArgs e)
        {
            // The base handler runs first, then subscribers, then the input-information
            // notification.
            base.OnKeyInputChanged(e);
			if (this.keyInputChanged != null)
			{
				this.keyInputChanged(this, e);
			}

			OnInputInformationChanged(EventArgs.Empty);
        }

		/// <summary>
        /// Gets or sets the rate mode of this <see cref="MathChannel"/>.
        /// </summary>
        /// <value>The channel rate mode.</value>
        public MathChannelRateMode RateMode
        {
            get
            {
                return s_rateMode.GetValue(this);
            }

            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // Setting the mode it already has does nothing, so no undo entry is made and
                // ApplyRateMode does not run again.
                if (value != s_rateMode.GetValue(this))
                {
                    using (GetUndoToken("Rate Mode Changed"))
                    {
                        s_rateMode.SetValue(this, value);
                        ApplyRateMode(value);
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when the value of the <see cref="RateMode"/> property has changed.
        /// </summary>
        public event EventHandler RateModeChanged
		{
			add
			{
				EventHandler handler = this.rateModeChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Combine(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.rateModeChanged, newHandler, assumed);
				} while (handler != assumed);
			}

			remove
			{
				EventHandler handler = this.rateModeChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Remove(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.rateModeChanged, newHandler, assumed);
				} while (handler != assumed);
			}
		}

		/// <summary>
        /// Invoked when the value of the <see cref="RateMode"/> property changes.
        /// </summary>
        /// <param name="args">An <see cref="EventArgs"/> that contains the event data.</param>
        /// <remarks>
        /// This method also causes the <see cref="RateModeChanged"/> event to be raised.
        /// </remarks>
        protected virtual void OnRateModeChanged(EventArgs args)
        {
            // Inputs are marked for revalidation before handlers run, because the mode decides
            // which input must carry rate data.
            MarkChannelInputsForRevalidation();
			if (this.rateModeChanged != null)
			{
				this.rateModeChanged(this, args);
			}

			OnInputInformationChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Applies the specified rate mode.
        /// </summary>
        /// <param name="rateMode">The rate mode.</param>
        private void ApplyRateMode(MathChannelRateMode rateMode)
        {
            // InitializeRate may change KeyInput or Rate through their setters before the loop
            // below reads KeyInput.
            bool configureRateData = InitializeRate(rateMode);

            ////  Updated the configured key input to add rate data.
            foreach (ChannelMathInputData input in ChannelInputs)
            {
                // Only the first input that matches KeyInput is flagged. In FixedRate mode it gets
                // false, so no input carries rate data.
                if (ResourceKeyComparer<ChannelKey>.Default.Equals(input.Channel, KeyInput))
                {
                    input.ConfigureRate(configureRateData);
                    break;
                }
            }

            // Rate constraints apply only in FixedRate mode, where the channel has its own rate.
            // In KeyInput mode the rate comes from the key.
            s_creationRequirement.GetValue(this).RateConstraintsApply = !configureRateData;
        }

        /// <summary>
        /// Initializes the <see cref="Rate"/> as necessary for the specified rate mode.
        /// </summary>
        /// <param name="rateMode">The rate mode.</param>
        /// <returns>Returns true if rate information should be stored otherwise false.</returns>
        /// <exception cref="UnexpectedEnumValueException">Thrown if <paramref name="rateMode"/> is not supported.</exception>
        private bool InitializeRate(MathChannelRateMode rateMode)
        {
            bool configureRateData;
            switch (rateMode)
            {
                case MathChannelRateMode.KeyInput:
                    // Before initialization the function's inputs may not be ready, so the key
                    // input is left as it is.
                    if (HasBeenInitialized)
                    {
                        // Reexamine our input to figure out which (if any) keys are usable.
                        var function = s_function.GetValue(this);

                        // If we already have input then we want to use it if it will still work.
                        if (KeyInput == null || !function.ChannelInputs.Any(input => input == KeyInput))
                        {
                            // We didn't have input defined or it is no longer used, set it to the first input if any or none.
                            KeyInput = function.ChannelInputs.FirstOrDefault();
                        }
                    }

                    // KeyInput can be null if there is no valid input, so we can't access Rate.
                    configureRateData = true;
                    break;

                case MathChannelRateMode.FixedRate:
                    // Zero means no rate has been chosen, so the first system rate of the device
                    // is used. First throws if that list is empty.
                    if (Rate == 0)
                    {
                        // If there is no existing rate, use the first supported rate.
                        Rate = Setup.DeviceParameters.SystemRates.First();
                    }

                    configureRateData = false;
                    break;

                default:
                    // An enum value outside the two modes, for example a cast from a wider
                    // integer, ends here.
                    throw new UnexpectedEnumValueException("rateMode", (int)rateMode, typeof(MathChannelRateMode));
            }

            return configureRateData;
        }

        /// <summary>
        /// Gets or sets the current rate of this channel.
        /// </summary>
        /// <remarks>
        /// The value of this property only matters if <see cref="RateMode"/> is set to <see cref="MathChannelRateMode.FixedRate"/>.
        /// </remarks>
        /// <value>The value, in hertz, of samples per second the channel outputs.</value>
        public int Rate
        {
            get
            {
                return s_rate.GetValue(this);
            }

            set
            {
                if (IsEditable)
                {
                    // Setting the rate it already has skips the undo entry and leaves the
                    // requirement unchanged.
                    if (s_rate.GetValue(this) != value)
                    {
                        using (GetUndoToken(ChannelResources.SetRateUndoToken))
                        {
                            s_rate.SetValue(this, value);
                            UpdateRateRequirements(value);
                        }
                    }
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Updates the rate information appropriately for the specified rate.
        /// </summary>
        /// <param name="value">The rate, in hertz, for this channel.</param>
        private void UpdateRateRequirements(int value)
        {
            ChannelRequirement creationRequirement = s_creationRequirement.GetValue(this);
            // Minimum and Maximum are both set to the rate, so it is pinned: a rate of 100 gives
            // the range 100 to 100.
            creationRequirement.Minimum = value;
            creationRequirement.Maximum = value;
        }

        /// <summary>
        /// Raised when <see cref="Rate"/> has changed.
        /// </summary>
        public event EventHandler RateChanged
		{
			add
			{
				EventHandler handler = this.rateChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Combine(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.rateChanged, newHandler, assumed);
				} while (handler != assumed);
			}

			remove
			{
				EventHandler handler = this.rateChanged;
				EventHandler assumed;

				do
				{
					assumed = handler;
					EventHandler newHandler = (EventHandler)Delegate.Remove(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.rateChanged, newHandler, assumed);
				} while (handler != assumed);
			}
		}

		/// <summary>
        /// Invoked when <see cref="Rate"/> has changed.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs" /> object that provides the arguments for the event.</param>
        /// <remarks>
        /// This method also causes the <see cref="RateChanged"/> event to be raised.
        /// </remarks>
        protected virtual void OnRateChanged(EventArgs e)
        {
			if (this.rateChanged != null)
			{
				this.rateChanged(this, e);
			}
		}

        /// <summary>
        /// Gets the maximum rate this channel can be created at.
        /// </summary>
        /// <value>The equivalent of Channel.MaximumCreationRate</value>
        internal override int MaximumCreationRate
        {
            get
            {
                int maxCreationRate = base.MaximumCreationRate;
                // In KeyInput mode the key's own limit replaces the base value. If the key cannot
                // be resolved, the base value is used.
                if (RateMode == MathChannelRateMode.KeyInput && KeyInput != null)  
                {
                    var channel = Setup.ResolveResource<Channel>(KeyInput);
                    // The flag stops endless recursion when a chain of key inputs leads back to
                    // this channel; the reentrant call then returns the base value.
                    if (channel != null && !m_calculatingMaxCreationRate)
                    {
                        // Use the Rate provided by the incoming Key.
                        m_calculatingMaxCreationRate = true;
                        // If this call throws, the flag stays set and later calls fall back to the
                        // base value.
                        maxCreationRate = channel.MaximumCreationRate;
                        m_calculatingMaxCreationRate = false;
                    }
                }

                return maxCreationRate;
            }
        }

        /// <summary>
        /// Invoked when this object should perform validation.
        /// </summary>
        protected override void OnValidate()
        {
            // Errors from the last run are cleared first, because only one of the two properties
            // is checked in each mode.
            this.ClearErrorsForProperty(s_rate);
            this.ClearErrorsForProperty(s_keyInput);

            base.OnValidate();

            switch (RateMode)
            {
                case MathChannelRateMode.FixedRate:
                    {
                        RateValidator<MathChannel> validator = new RateValidator<MathChannel>(RateValidationAdditionalRates.None);
                        ValidationResult result = validator.Validate(this, Rate);

                        if (result != null)
                        {
                            AddErrorForProperty(s_rate, result);
                        }

                        break;
                    }

                case MathChannelRateMode.KeyInput:
                    {
                        if (KeyInput == null)
                        {
                            // A missing key is an error only when there are inputs to choose from.
                            // A constant equation with no inputs is allowed.
                            if (ChannelInputs.Count > 0)
                            {
                                AddErrorForProperty(s_keyInput, new ValidationResult(this, ChannelResources.MathChannelNeedToSpecifyKeyInput, ValidationSeverity.Error));
                            }
                        }
                        else
                        {
                            // The key must still be one of the equation's inputs. A key left over
                            // after the equation was edited fails here.
                            if (!ChannelInputs.Any(x => ResourceKeyComparer<ChannelKey>.Default.Equals(x.Channel, KeyInput)))
                            {
                                AddErrorForProperty(s_keyInput, new ValidationResult(this, ChannelResources.MathChannelKeyInputMustBeChannelInput, ValidationSeverity.Error));
                            }
                        }

                        break;
                    }

                default:
                    throw new UnexpectedEnumValueException("RateMode", (int)RateMode, typeof(MathChannelRateMode));
            }
        }

        /// <summary>
        /// Returns the <see cref="ChannelKey"/> instance that describes this channel's key input.
        /// </summary>
        /// <returns>
        /// The key input of this channel or <see langword="null"/> if this channel makes no use of a key input.
        /// </returns>
        public override ChannelKey GetKeyInput()
        {
            ChannelKey key = null;

            // In FixedRate mode no key input is reported, even if KeyInput still holds a value.
            if (RateMode == MathChannelRateMode.KeyInput)
            {
                key = KeyInput;
            }

            return key;
        }

        /// <summary>
        /// Gets the <see cref="MathFunction"/> associated with this channel.
        /// </summary>
        /// <returns>The <see cref="MathFunction"/>.</returns>
        protected override MathFunction GetFunction()
        {
            return s_function.GetValue(this);
        }

        /// <summary>
        /// Handles the InputsChanged event of the Function control.
        /// </summary>
        private void Function_InputsChanged(object sender, EventArgs e)
        {
            UpdateInputs();
        }

        /// <summary>
        /// Raises the <see cref="SetupElement.NameChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected override void OnNameChanged(EventArgs e)
        {
            ChannelRequirement creationRequirement = s_creationRequirement.GetValue(this);

            if (creationRequirement != null)
            {
                string name = Name;
                // An empty name gives a null key, so the requirement never holds a key with an
                // empty name.
                creationRequirement.Key = string.IsNullOrEmpty(name) ? null : new ChannelKey(name);
            }

            base.OnNameChanged(e);
        }

        /// <summary>
        /// Handles the PreviewEquationChanged event of the Function control.
        /// </summary>
        private void Function_PreviewEquationChanged(object sender, EventArgs e)
        {
            // A new equation can drop the current key input, so the key is chosen again against
            // the new inputs. Rate data flags are not updated here.
            InitializeRate(RateMode);
        }

        /// <summary>
        /// Gets a value that describes the data type of a signal.
        /// </summary>
        /// <value>The data type of this channel.</value>
        DataType IHasDataType.DataType
        {
            get { return DataType; }
        }

        /// <summary>
        /// Gets or sets the user unit associated with this sample.
        /// </summary>
        /// <value>The user unit of this channel.</value>
        string IUserUnit.UserUnit
        {
            get { return UserUnit; }
            set { UserUnit = value; }
        }

        /// <summary>
        /// Gets the quantity measured by a signal.
        /// </summary>
        /// <value>The quantity of this channel.</value>
        Quantity IHasQuantity.Quantity
        {
            get { return Quantity; }
        }

        /// <summary>
        /// Gets the name of this resource.
        /// </summary>
        /// <value>The resource name.</value>
        string IHasName.Name
        {
            get { return Name; }
        }
    }
}
