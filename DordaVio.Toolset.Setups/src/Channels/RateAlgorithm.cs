/*
 * Works out a sample rate for every channel in a dependency graph that a subclass describes
 * through the abstract hooks. The hooks give each channel's inputs with their requested rates, its
 * consumers, an optional key input, its fixed, minimum, maximum and preferred rates, and where
 * errors go. Validate runs the stages in order: gather and sort the channels, check that every
 * consumer exists, mark each channel Ok, Missing or Cyclic, push preferred rates from channels
 * with no consumers down into their inputs, compute rates, then report any channel left without
 * one. All stages share m_items, the sorted list that LookupChannel searches, and m_rates, the
 * per-channel limits that GetLimits creates on first use. Calculate returns rates only after a run
 * of Validate in which every stage succeeded, and Clear resets the shared state so the algorithm
 * can run again.
 */
namespace DordaVio.Toolset.Setups.Channels
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Base class for rate calculation algorithms.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
    public abstract class RateAlgorithm
    {
        #region Protected Methods

        /// <summary>
        /// Gets the collection of channels.
        /// </summary>
        /// <returns>
        /// Returns the collection of channels.
        /// </returns>
        [SuppressMessage( "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate" )]
        protected abstract IEnumerable<ChannelKey> GetChannels();

        /// <summary>
        /// Gets the key input.
        /// </summary>
        /// <param name="channel">
        /// The channel to determine the key input for.
        /// </param>
        /// <returns>
        /// The channel key, or <see langword="null"/> if there is no key input.
        /// </returns>
        protected abstract ChannelKey GetKeyInput( ChannelKey channel );

        /// <summary>
        /// Called to get the inputs for a channel.
        /// </summary>
        /// <param name="channel">
        /// The channel to process.
        /// </param>
        /// <returns>
        /// Returns the dictionary of channel keys that are provide inputs to the supplied channel. The dictionary value
        /// represents the requested (and possibly modified) input rate.
        /// </returns>
        protected abstract IDictionary<ChannelKey, int> GetChannelInputs( ChannelKey channel );

        /// <summary>
        /// Called during preferred-rate propagation with the channel that caused the preferred
        /// rate. A non-null element receives the ChannelCannotPropagatePreferredRate error; for
        /// null, the error is reported against the input channel that could not take the rate.
        /// </summary>
        protected abstract SetupElement GetElementRequiringPreferredRate( ChannelKey channelKey );

        /// <summary>
        /// Called to get the consumers for a channel.
        /// </summary>
        /// <param name="channel">
        /// The channel to process.
        /// </param>
        /// <returns>
        /// Returns the collection of channel keys that consume the supplied channel.
        /// </returns>
        protected abstract IEnumerable<ChannelKey> GetChannelConsumers( ChannelKey channel );

        /// <summary>
        /// Called to check if a channel has inputs.
        /// </summary>
        /// <param name="channel">
        /// The channel to process.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the channel has inputs, <see langword="false"/> if it does not.
        /// </returns>
        protected abstract bool HasChannelInputs( ChannelKey channel );

        /// <summary>
        /// Called to check if a channel has consumers
        /// </summary>
        /// <param name="channel">
        /// The channel to process.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the channel has consumers, <see langword="false"/> if it does not.
        /// </returns>
        protected abstract bool HasChannelConsumers( ChannelKey channel );

        /// <summary>
        /// Called to determine if there is a fixed rate for the channel.
        /// </summary>
        /// <param name="channel">
        /// The channel to process.
        /// </param>
        /// <param name="rate">
        /// Where to store the fixed rate.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the rate is fixed, <see langword="false"/> if it is not.
        /// </returns>
        [SuppressMessage( "Microsoft.Design",
            "CA1021:AvoidOutParameters",
            MessageId = "1#" )]
        protected abstract bool GetFixedRate( ChannelKey channel, out int rate );

        /// <summary>
        /// Gets the channel minimum rate.
        /// </summary>
        /// <param name="channel">
        /// The channel to process.
        /// </param>
        /// <returns>
        /// The channel minimum rate.
        /// </returns>
        protected abstract int GetChannelMinimumRate( ChannelKey channel );

        /// <summary>
        /// Gets the channel maximum rate.
        /// </summary>
        /// <param name="channel">
        /// The channel to process.
        /// </param>
        /// <returns>
        /// The channel maximum rate.
        /// </returns>
        protected abstract int GetChannelMaximumRate( ChannelKey channel );

        /// <summary>
        /// Gets the channel preferred rate.
        /// </summary>
        /// <param name="channel">
        /// The channel to process.
        /// </param>
        /// <returns>
        /// The channel preferred rate.
        /// </returns>
        protected abstract int GetChannelPreferredRate( ChannelKey channel );

        /// <summary>
        /// Gets the channel minimum preferred rate.
        /// </summary>
        /// <param name="channel">
        /// The channel to process.
        /// </param>
        /// <returns>
        /// The channel minimum preferred rate.
        /// </returns>
        protected abstract int GetChannelMinimumPreferredRate( ChannelKey channel );

        /// <summary>
        /// Called when there is an error in the channels.
        /// </summary>
        /// <param name="channel">
        /// The channel reporting the error.
        /// </param>
        /// <param name="message">
        /// The message relating to the error.
        /// </param>
        /// <param name="severity">
        /// The severity of the validation.
        /// </param>
        protected abstract void OnError( ChannelKey channel, string message, ValidationSeverity severity );

        /// <summary>
        /// Called when there is an algorithm error.
        /// </summary>
        /// <param name="element">
        /// The setup element that is generating the error.
        /// </param>
        /// <param name="message">
        /// The message corresponding to the error.
        /// </param>
        /// <param name="severity">
        /// The severity of the validation.
        /// </param>
        protected abstract void OnError( SetupElement element, string message, ValidationSeverity severity );

        /// <summary>
        /// Called when there is an algorithm error.
        /// </summary>
        /// <param name="message">
        /// The message corresponding to the error.
        /// </param>
        /// <param name="severity">
        /// The severity of the validation.
        /// </param>
        protected abstract void OnError( string message, ValidationSeverity severity );

        #endregion

        #region Public Methods

        /// <summary>
        /// Clear the algorithm state, so it can run again.
        /// </summary>
        public virtual void Clear()
        {
            // The whole list must be emptied because ObtainChannels only appends to m_items, and a
            // second run expects a fresh, sorted list with every State back at Unknown.
            m_items.Clear();
            // Dropping the cached limits makes GetLimits rebuild each entry from the subclass
            // hooks on the next run.
            m_rates.Clear();
            // Lets the next Validate call run all the stages again.
            m_validatedRates = false;
        }

        /// <summary>
        /// Validates the channel rates.
        /// </summary>
        public void Validate()
        {
            // A run that succeeded is not repeated. A run that failed leaves this false, so a
            // later call runs all the stages again.
            if( !m_validatedRates )
            {
                // Must come first: the checks below find channels through the sorted m_items.
                ObtainChannels();

                // Short-circuit evaluation keeps the order: states are worked out only when every
                // consumer resolves, and preferred rates are propagated only when every channel is
                // Ok. Rates are calculated only after all three checks pass.
                if( EnsureAllConsumersCanBeResolved() &&
                    DetermineState() &&
                    PropagatePreferredRates() )
                {
                    // Can set a channel's State to RateError through CheckRateLimits, which is why
                    // CheckForErrors runs after it.
                    CalculateRates();

                    CheckForErrors();

                    // m_rates holds an entry for each channel that GetLimits was asked about
                    // during propagation and calculation. Each entry that still has no calculated
                    // rate is reported as an error.
                    foreach( KeyValuePair<ChannelKey, ChannelRateLimits> pair in m_rates )
                    {
                        if( !pair.Value.HasCalculatedRate )
                        {
                            OnError( pair.Key,
                                string.Format( CultureInfo.CurrentCulture,
                                    ChannelResources.FailedToCalculateRate,
                                    pair.Key.Name ),
                                ValidationSeverity.Error );
                        }
                    }

                    // Set only on this fully successful path. Calculate relies on this flag before
                    // it reads m_rates.
                    m_validatedRates = true;
                }
            }
        }

        /// <summary>
        /// Returns false as soon as a consumer of any gathered channel is not in m_items, and
        /// reports no error for it. Validate then stops before working out states or rates.
        /// </summary>
        private bool EnsureAllConsumersCanBeResolved()
        {
            bool result = true;

            // The flag check after the inner loop stops the outer loop as soon as the inner loop
            // finds an unresolved consumer.
            foreach( ChannelInfo info in m_items )
            {
                foreach( ChannelKey consumerChannel in GetChannelConsumers( info.Channel ) )
                {
                    if( LookupChannel( consumerChannel ) == null )
                    {
                        result = false;
                        break;
                    }
                }

                if( !result )
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Calculates the channel rates.
        /// </summary>
        /// <returns>
        /// Returns a dictionary of channel to calculated rate for every channel whose rate could be calculated.
        /// </returns>
        public IDictionary<ChannelKey, int> Calculate()
        {
            // Uses the same key comparer as m_rates, so keys that compare equal there also compare
            // equal in the returned dictionary.
            IDictionary<ChannelKey, int> result = new Dictionary<ChannelKey, int>( s_channelKeyComparer );

            // May run all the validation stages, or do nothing when an earlier run already
            // succeeded.
            Validate();

            // When validation failed, the dictionary comes back empty, not null.
            if( m_validatedRates )
            {
                foreach( KeyValuePair<ChannelKey, ChannelRateLimits> pair in m_rates )
                {
                    // Channels whose rate could not be worked out are left out of the result;
                    // Validate has already reported them.
                    if( pair.Value.HasCalculatedRate )
                    {
                        result.Add( pair.Key, pair.Value.CalculatedRate );
                    }
                }
            }

            return result;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Starts a fresh path list for each channel. States are cached in ChannelInfo.State, so a
        /// channel already reached through another channel's inputs is not walked again. Returns
        /// false if any channel ends up anything other than Ok.
        /// </summary>
        private bool DetermineState()
        {
            bool result = true;

            foreach( ChannelInfo info in m_items )
            {
                ChannelState state = DetermineState( info.Channel, new List<ChannelKey>() );

                if( state != ChannelState.Ok )
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Depth-first walk over a channel's inputs. dependantChannels holds the current path, so
        /// meeting a channel that is already on the path means a cycle. Example: A takes input B
        /// and B takes input A. Walking from A gives path [A, B], the next visit to A marks it
        /// Cyclic and appends it, and the path [A, B, A] is then shown as the cycle chain.
        /// </summary>
        private ChannelState DetermineState( ChannelKey channel, List<ChannelKey> dependantChannels )
        {
            ChannelState result;
            ChannelInfo info = LookupChannel( channel );

            if( info != null )
            {
                // A channel whose state is already known returns that cached state straight away.
                // Only Unknown channels are walked.
                result = info.State;

                if( result == ChannelState.Unknown )
                {
                    if( !dependantChannels.Contains( channel, ResourceKeyComparer<ChannelKey>.Default ) )
                    {
                        // The channel is assumed Ok; a Cyclic or Missing input downgrades it
                        // through the ref parameter.
                        result = ChannelState.Ok;
                        dependantChannels.Add( channel );

                        ChannelKey keyInput = GetKeyInput( channel );

                        if( keyInput != null )
                        {
                            // The key input is walked first. The loop below skips it so that it is
                            // not visited twice.
                            DetermineInputState( channel, ref result, dependantChannels, keyInput );
                        }

                        foreach( ChannelKey input in GetChannelInputs( channel ).Keys )
                        {
                            if( !ResourceKeyComparer<ChannelKey>.Default.Equals( keyInput, input ) )
                            {
                                DetermineInputState( channel, ref result, dependantChannels, input );
                            }
                        }

                        // No cyclic dependency, so remove when exiting final recursion so we can
                        // locate cycles outside immediate dependencies
                        if( result != ChannelState.Cyclic )
                        {
                            // Only acyclic channels leave the path. A cyclic one stays on it so
                            // that the callers further up can print the whole chain in their error
                            // messages.
                            dependantChannels.Remove( channel );
                        }
                    }
                    else
                    {
                        // The repeat is appended so that BuildChain shows the cycle closing on the
                        // channel where it began.
                        result = ChannelState.Cyclic;
                        dependantChannels.Add( channel );
                    }

                    // Cached even when the result is Cyclic or Missing, so later walks return this
                    // state at once.
                    info.State = result;
                }
            }
            else
            {
                // Report an error, but ignore this item...
                OnError(
                    string.Format( CultureInfo.CurrentCulture, ChannelResources.ChannelCannotBeFoundError, channel.Name ),
                    ValidationSeverity.Error );
                // Missing is not cached, because there is no ChannelInfo to hold it. Each lookup
                // of the same unknown key reports the error again.
                result = ChannelState.Missing;
            }

            return result;
        }

        /// <summary>
        /// Merges one input's state into the consumer's state, which is passed by ref. A Cyclic or
        /// Missing input overrides the consumer's current result. An Ok or RateError input leaves
        /// it as it is.
        /// </summary>
        private void DetermineInputState( ChannelKey channel, ref ChannelState state, List<ChannelKey> dependantChannels, ChannelKey input )
        {
            ChannelState inputState = DetermineState( input, dependantChannels );

            switch( inputState )
            {
                case ChannelState.Cyclic:
                    state = ChannelState.Cyclic;

                    // A path of length one means the cycle was found on an earlier walk and only
                    // its cached Cyclic state has reached this channel. Example: C takes input A,
                    // which is already Cyclic, so the path is [C] and the message names C and A. A
                    // longer path holds the cycle itself and is printed as a chain.
                    if( dependantChannels.Count == 1 )
                    {
                        OnError( channel,
                            string.Format( CultureInfo.CurrentCulture,
                                ChannelResources.ChannelIsCyclicAsConsumesCyclicChannel,
                                channel.Name,
                                input.Name ),
                            ValidationSeverity.Error );
                    }
                    else
                    {
                        OnError( channel,
                            string.Format( CultureInfo.CurrentCulture,
                                ChannelResources.ChannelIsCyclic,
                                channel.Name,
                                BuildChain( dependantChannels ) ),
                            ValidationSeverity.Error );
                    }

                    break;
                case ChannelState.Missing:
                    state = ChannelState.Missing;
                    break;
                case ChannelState.Unknown:
                    // DetermineState replaces Unknown with Ok, Cyclic or Missing before it
                    // returns, so an Unknown here means the walk left the state inconsistent.
                    throw new NotSupportedException( "Failed to determine cyclic state of channel" );
                case ChannelState.RateError:
                case ChannelState.Ok:
                    break;
                default:
                    throw new UnexpectedEnumValueException( "dependencyState", (int)inputState, typeof( ChannelState ) );
            }
        }

        /// <summary>
        /// Channels with no consumers are the sinks of the graph. Propagation starts from each sink
        /// and moves towards its inputs. A fresh stack records the chain for error messages.
        /// Returns false if any propagation failed.
        /// </summary>
        private bool PropagatePreferredRates()
        {
            bool result = true;

            foreach( ChannelInfo info in m_items )
            {
                if( !HasChannelConsumers( info.Channel ) )
                {
                    if( !PropagatePreferredRate( info, new Stack<ChannelKey>() ) )
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Pushes the rate that this channel prefers into each of its inputs, recursing into an
        /// input whenever its preferred rate rises. Validate calls this only after every channel
        /// was found Ok, so the state check mainly guards the recursion. Example: a sink prefers
        /// 1000 and requests 500 from input X, whose preferred rate is 100 and maximum is 2000. X
        /// receives preferred 500, minimum preferred 500, with the sink as cause. If X's maximum
        /// were 300, the minimum preferred rate of 500 would not fit and an error would be raised.
        /// </summary>
        private bool PropagatePreferredRate( ChannelInfo info, Stack<ChannelKey> propagationChain )
        {
            bool result = false;

            if( info.State == ChannelState.Ok )
            {
                result = true;

                ChannelRateLimits limits = GetLimits( info.Channel );

                // The stack holds the chain from the sink down to this channel and is popped again
                // before the method returns.
                propagationChain.Push( info.Channel );

                int fixedRate;
                ChannelKey keyInput = null;

                // A channel with a fixed rate never looks up its key input, so keyInput stays null
                // for it.
                if( !GetFixedRate( info.Channel, out fixedRate ) )
                {
                    keyInput = GetKeyInput( info.Channel );
                }

                // For a channel that has inputs but no key input, the value written by
                // GetFixedRate becomes its own preferred rate, and the channel itself becomes the
                // cause.
                if( HasChannelInputs( info.Channel ) && keyInput == null )
                {
                    limits.PreferredRate = fixedRate;
                    limits.PreferredCause = info.Channel;
                }

                foreach( KeyValuePair<ChannelKey, int> input in GetChannelInputs( info.Channel ) )
                {
                    ChannelRateLimits inputLimits = GetLimits( input.Key );
                    int preferredRate;
                    int minimumPreferredRate;
                    ChannelKey preferredCause;

                    // When this channel prefers more than it requests from a non-key input, only
                    // the requested rate travels down, and this channel becomes the cause. A key
                    // input, or a request at or above the preferred rate, receives this channel's
                    // own preferred values and cause unchanged.
                    if( !ResourceKeyComparer<ChannelKey>.Default.Equals( input.Key, keyInput ) &&
                        ( limits.PreferredRate > input.Value ) )
                    {
                        preferredRate = input.Value;
                        minimumPreferredRate = input.Value;
                        preferredCause = info.Channel;
                    }
                    else
                    {
                        preferredRate = limits.PreferredRate;
                        minimumPreferredRate = limits.MinimumPreferredRate;
                        preferredCause = limits.PreferredCause;
                    }

                    // The minimum preferred rate only ever rises as it spreads through the graph.
                    if( minimumPreferredRate > inputLimits.MinimumPreferredRate )
                    {
                        inputLimits.MinimumPreferredRate = minimumPreferredRate;
                    }

                    ChannelInfo inputInfo = LookupChannel( input.Key );

                    // Propagation goes deeper only when the input's preferred rate rises. This,
                    // together with HavePropagatedRates below, limits how often a channel is
                    // walked again.
                    if( preferredRate > inputLimits.PreferredRate )
                    {
                        if( preferredRate <= inputLimits.MaxRate )
                        {
                            inputLimits.PreferredRate = preferredRate;
                            inputLimits.PreferredCause = preferredCause;

                            if( !PropagatePreferredRate( inputInfo, propagationChain ) )
                            {
                                result = false;
                            }
                        }
                        else if( minimumPreferredRate <= inputLimits.MaxRate )
                        {
                            // The wanted rate is above the input's maximum, but the minimum it
                            // must have still fits. The input is clamped to its maximum and keeps
                            // the same cause.
                            inputLimits.PreferredRate = inputLimits.MaxRate;
                            inputLimits.PreferredCause = preferredCause;

                            if( !PropagatePreferredRate( inputInfo, propagationChain ) )
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            // Enumerating a Stack gives the most recent entry first, so reversing
                            // puts the sink first. Adding the input that failed then gives a
                            // sink-to-input chain for the message.
                            List<ChannelKey> propagatedChain = new List<ChannelKey>( propagationChain );
                            propagatedChain.Reverse();
                            propagatedChain.Add( input.Key );
                            SetupElement element = GetElementRequiringPreferredRate( preferredCause );

                            if( element != null )
                            {
                                OnError( element,
                                    string.Format( CultureInfo.CurrentCulture,
                                        ChannelResources.ChannelCannotPropagatePreferredRate,
                                        info.Channel.Name,
                                        minimumPreferredRate,
                                        inputLimits.MaxRate,
                                        BuildChain( propagatedChain ) ),
                                    ValidationSeverity.Error );
                            }
                            else
                            {
                                OnError( input.Key,
                                    string.Format( CultureInfo.CurrentCulture,
                                        ChannelResources.ChannelCannotPropagatePreferredRate,
                                        input.Key.Name,
                                        minimumPreferredRate,
                                        inputLimits.MaxRate,
                                        BuildChain( propagatedChain ) ),
                                    ValidationSeverity.Error );
                            }

                            result = false;
                        }
                    }
                    else
                    {
                        // The preferred rate did not rise, but an input that has never been
                        // propagated must still be walked once so that its own inputs receive
                        // rates.
                        if( !inputInfo.HavePropagatedRates )
                        {
                            if( !PropagatePreferredRate( inputInfo, propagationChain ) )
                            {
                                result = false;
                            }
                        }
                    }
                }

                propagationChain.Pop();

                // Marks the channel so that later visits that bring no higher rate skip it.
                info.HavePropagatedRates = true;
            }

            return result;
        }

        /// <summary>
        /// Each channel is handed to CalculateRate. A channel already worked out as someone's input
        /// or consumer returns at once, because its limits already hold a rate.
        /// </summary>
        private void CalculateRates()
        {
            foreach( ChannelInfo info in m_items )
            {
                CalculateRate( info );
            }
        }

        /// <summary>
        /// Works out a channel's rate and returns the limits it used, or null for a channel that is
        /// not Ok. A channel with a key input takes the key input's result. Otherwise it starts
        /// from its preferred rate and either gathers rates from the consumers it feeds as a key
        /// input, or takes the highest rate that any consumer passes down. The result is merged
        /// into the channel's stored limits and then checked against them.
        /// </summary>
        private ChannelRateLimits CalculateRate( ChannelInfo info )
        {
            ChannelRateLimits limits = null;

            if( info.State == ChannelState.Ok )
            {
                limits = GetLimits( info.Channel );

                if( !limits.HasCalculatedRate )
                {
                    ChannelKey keyInput = GetKeyInput( info.Channel );

                    if( keyInput != null )
                    {
                        ChannelInfo consumerInfo = LookupChannel( keyInput );
                        // Marked before the recursive call so that the key input's own calculation
                        // takes the GatherRates path rather than pulling rates from its consumers.
                        consumerInfo.IsKeyInput = true;
                        ChannelRateLimits consumerLimits = CalculateRate( consumerInfo );

                        if( consumerLimits != null )
                        {
                            // When the key input runs faster than this channel may, a copy is
                            // clamped to this channel's maximum. Example: key input at 2000 and
                            // this channel's maximum 1000 gives a copy with calculated rate 1000.
                            if( consumerLimits.HasCalculatedRate && ( consumerLimits.CalculatedRate > limits.MaxRate ) )
                            {
                                int rate = limits.MaxRate;
                                limits = consumerLimits.Clone();
                                limits.CalculatedRate = rate;
                            }
                            else
                            {
                                // From here limits refers to the key input's own object. This
                                // channel's stored entry changes only through ApplyLimits below.
                                limits = consumerLimits;
                            }
                        }
                    }

                    if( limits != null )
                    {
                        // If the assignment of this channel did not come through the key input,
                        // calculate the rate assignment ourselves.
                        if( !limits.HasCalculatedRate )
                        {
                            limits.CalculatedRate = limits.PreferredRate;
                            limits.CalculatedRateCause = limits.PreferredCause;

                            if( info.IsKeyInput )
                            {
                                // A key input gathers its rate and limits by walking up through
                                // the consumers it feeds.
                                GatherRates( info, limits, false, false );
                            }
                            else
                            {
                                foreach( ChannelKey consumer in GetChannelConsumers( info.Channel ) )
                                {
                                    ChannelRateLimits consumerLimits = CalculateRate( LookupChannel( consumer ) );

                                    if( consumerLimits != null )
                                    {
                                        if( consumerLimits.HasCalculatedRate )
                                        {
                                            int requestedRate;
                                            if( GetChannelInputs( consumer ).TryGetValue( info.Channel, out requestedRate ) )
                                            {
                                                // A consumer can pass down no more than its own rate
                                                // and no more than it requests from this channel.
                                                // The highest such value across consumers wins.
                                                // Example: preferred 100, consumer A at 400
                                                // requesting 250, consumer B at 50 gives 250, caused
                                                // by A.
                                                int propagatedRate = consumerLimits.CalculatedRate < requestedRate ? consumerLimits.CalculatedRate : requestedRate;

                                                if( !limits.HasCalculatedRate || ( propagatedRate > limits.CalculatedRate ) )
                                                {
                                                    limits.CalculatedRate = propagatedRate;
                                                    limits.CalculatedRateCause = consumerLimits.CalculatedRateCause;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Merges the result into this channel's stored entry, then flags an
                        // impossible minimum and maximum on that entry.
                        ApplyLimits( info.Channel, limits );
                        CheckRateLimits( info );
                    }
                }
            }

            return limits;
        }

        /// <summary>
        /// Walks up the consumers of a key input and accumulates into one limits object. Limits are
        /// merged only along key-input links unless ignoreLimits is set. The first consumer found
        /// with a calculated rate decides the rate for the rest of that walk, because
        /// ignoreConsumerRates is then passed upward. Cyclic channels are skipped.
        /// </summary>
        private void GatherRates( ChannelInfo info, ChannelRateLimits limits, bool ignoreLimits, bool ignoreRates )
        {
            if( info.State != ChannelState.Cyclic )
            {
                bool hasConsumers = false;

                foreach( ChannelKey consumer in GetChannelConsumers( info.Channel ) )
                {
                    hasConsumers = true;

                    bool isKeyInput = ResourceKeyComparer<ChannelKey>.Default.Equals( info.Channel, GetKeyInput( consumer ) );
                    bool ignoreConsumerRates = ignoreRates;
                    bool gatherFromChannel = true;

                    // If the assignment did not arrive from the key input, merge in the limits imposed
                    // by the consumer.
                    if( isKeyInput && !ignoreLimits )
                    {
                        limits.Intersect( GetLimits( consumer ) );
                        ApplyLimits( info.Channel, limits );
                    }

                    if( !ignoreConsumerRates )
                    {
                        // These are the stored limits, so they hold a rate only when the consumer
                        // was calculated earlier.
                        ChannelRateLimits consumerLimits = GetLimits( consumer );

                        if( consumerLimits.HasCalculatedRate )
                        {
                            if( !limits.HasCalculatedRate || limits.CalculatedRate < consumerLimits.CalculatedRate )
                            {
                                // The indexer throws KeyNotFoundException if the consumer does not
                                // list this channel among its inputs.
                                int requestedRate = GetChannelInputs( consumer )[info.Channel];

                                // Example: this channel at 100 and consumer C at 200 requesting
                                // 500 gives this channel 200. If C requests 150, the rate becomes
                                // 150, and the walk does not go on through C.
                                if( consumerLimits.CalculatedRate <= requestedRate )
                                {
                                    limits.CalculatedRate = consumerLimits.CalculatedRate;
                                    limits.CalculatedRateCause = consumerLimits.CalculatedRateCause;
                                }
                                else
                                {
                                    if( limits.CalculatedRate < requestedRate )
                                    {
                                        limits.CalculatedRate = requestedRate;
                                        limits.CalculatedRateCause = consumerLimits.CalculatedRateCause;
                                    }

                                    gatherFromChannel = false;
                                }
                            }

                            ignoreConsumerRates = true;
                        }
                    }

                    // Brings the accumulated rate back within the current minimum and maximum
                    // after every consumer.
                    limits.RestrictRate();

                    if( gatherFromChannel )
                    {
                        // Recurses into the consumer with the same limits object. Limits keep
                        // merging only across key-input links, and consumer rates are ignored
                        // further up once a rate has been taken.
                        GatherRates( LookupChannel( consumer ), limits, !isKeyInput, ignoreConsumerRates );
                    }
                }
            }
        }

        /// <summary>
        /// Narrows the channel's stored limits towards the given ones; the stored entry is created
        /// first if it does not exist yet.
        /// </summary>
        private void ApplyLimits( ChannelKey channel, ChannelRateLimits newLimits )
        {
            ChannelRateLimits limits = GetLimits( channel );

            limits.Intersect( newLimits );
        }

        /// <summary>
        /// Limits are created on first use from the subclass hooks and cached, so every later call
        /// for the same key returns the same object.
        /// </summary>
        private ChannelRateLimits GetLimits( ChannelKey channel )
        {
            ChannelRateLimits result;

            if( !m_rates.TryGetValue( channel, out result ) )
            {
                result = GetInitialRates( channel );
                m_rates.Add( channel, result );
            }

            return result;
        }

        /// <summary>
        /// Reads the stored entry, which CalculateRate has already created. When the minimum
        /// exceeds the maximum, the channel becomes RateError, and the message depends on which
        /// bound comes from the channel itself and which from another channel. When both bounds
        /// come from the channel itself, no message is raised here.
        /// </summary>
        private void CheckRateLimits( ChannelInfo info )
        {
            ChannelRateLimits rateLimits = m_rates[info.Channel];

            if( ( rateLimits.MinRate > rateLimits.MaxRate ) )
            {
                info.State = ChannelState.RateError;

                ResourceKeyComparer<ChannelKey> comparer = ResourceKeyComparer<ChannelKey>.Default;

                // One of the constraints is imposed by this item
                if( comparer.Equals( info.Channel, rateLimits.MinCause ) )
                {
                    // The other constraint is imposed by a different item
                    if( !comparer.Equals( info.Channel, rateLimits.MaxCause ) )
                    {
                        // Example: the channel's own minimum is 1000 and channel Y caps it at 500,
                        // so the message names 500 from Y against 1000.
                        OnError( info.Channel,
                            string.Format( CultureInfo.CurrentCulture,
                                ChannelResources.CannotSatisfyMaxRateRequirements,
                                info.Channel.Name,
                                rateLimits.MaxRate,
                                rateLimits.MaxCause.Name,
                                rateLimits.MinRate ),
                            ValidationSeverity.Error );
                    }
                }
                else
                {
                    if( comparer.Equals( info.Channel, rateLimits.MaxCause ) )
                    {
                        OnError( info.Channel,
                            string.Format( CultureInfo.CurrentCulture,
                                ChannelResources.CannotSatisfyMinRateRequirements,
                                info.Channel.Name,
                                rateLimits.MinRate,
                                rateLimits.MinCause.Name,
                                rateLimits.MaxRate ),
                            ValidationSeverity.Error );
                    }
                    else
                    {
                        OnError( info.Channel,
                            string.Format( CultureInfo.CurrentCulture,
                                ChannelResources.CannotSatisfyRateRequirements,
                                info.Channel.Name,
                                rateLimits.MinRate,
                                rateLimits.MinCause.Name,
                                rateLimits.MaxRate,
                                rateLimits.MaxCause.Name ),
                            ValidationSeverity.Error );
                    }
                }
            }
        }

        private ChannelRateLimits GetInitialRates( ChannelKey channel )
        {
            // Every cause starts as the channel itself. Intersect later replaces a cause when
            // another channel tightens that bound.
            ChannelRateLimits result = new ChannelRateLimits
            {
                MaxCause = channel,
                MinCause = channel,
                PreferredCause = channel,
                MaxRate = GetChannelMaximumRate( channel ),
                MinRate = GetChannelMinimumRate( channel ),
                PreferredRate = GetChannelPreferredRate( channel ),
                MinimumPreferredRate = GetChannelMinimumPreferredRate( channel ),
            };

            return result;
        }

        private static string BuildChain( IEnumerable<ChannelKey> channels )
        {
            // Quotes each name and joins them with arrows, for example "A" -> "B" -> "A".
            return string.Join( " -> ", channels.Select( c => "\"" + c.Name + "\"" ) );
        }

        /// <summary>
        /// Reports any channel left Unknown. Other known states were handled earlier or are not
        /// errors here. A value outside the enum throws.
        /// </summary>
        private void CheckForErrors()
        {
            foreach( ChannelInfo info in m_items )
            {
                switch( info.State )
                {
                    case ChannelState.Unknown:
                        OnError( info.Channel,
                            string.Format( CultureInfo.CurrentCulture,
                                ChannelResources.RateCalculationFailure,
                                info.Channel.Name ),
                            ValidationSeverity.Error );
                        break;
                    case ChannelState.Missing:
                    case ChannelState.RateError:
                    case ChannelState.Ok:
                    case ChannelState.Cyclic:
                        break;
                    default:
                        throw new UnexpectedEnumValueException( "State", (int)info.State, typeof( ChannelState ) );
                }
            }
        }

        /// <summary>
        /// Sorting with the key comparer is what lets LookupChannel use a binary search. Channels
        /// are appended, so only Clear empties m_items.
        /// </summary>
        private void ObtainChannels()
        {
            foreach( ChannelKey channel in GetChannels() )
            {
                m_items.Add( new ChannelInfo( channel ) );
            }

            m_items.Sort( s_channelInfoComparer );
        }

        private ChannelInfo LookupChannel( ChannelKey channel )
        {
            // The null search item stands for the sought key: ChannelInfoFinder puts its stored
            // channel in place of a null argument.
            int index = m_items.BinarySearch( null, new ChannelInfoFinder( channel ) );

            if( index < 0 )
            {
                // Callers treat null as a channel that was never gathered.
                return null;
            }

            return m_items[index];
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// Unknown is zero, so each new ChannelInfo starts Unknown until DetermineState sets it.
        /// </summary>
        private enum ChannelState
        {
            Unknown = 0,

            Missing,

            RateError,

            Ok,

            Cyclic
        }

        /// <summary>
        /// Per-channel working state kept in the sorted m_items, holding cycle status, key-input
        /// marking and whether preferred rates have been pushed through it.
        /// </summary>
        private sealed class ChannelInfo
        {
            #region Constructors

            public ChannelInfo( ChannelKey channel )
            {
                Channel = channel;
            }

            #endregion

            public ChannelKey Channel { get; private set; }

            public ChannelState State { get; set; }

            /// <summary>
            /// Set by CalculateRate on a channel used as another's key input, so that its own rate
            /// comes from GatherRates.
            /// </summary>
            public bool IsKeyInput { get; set; }

            /// <summary>
            /// Stops PropagatePreferredRate from walking a channel again when no higher preferred
            /// rate arrives.
            /// </summary>
            public bool HavePropagatedRates { get; set; }
        }

        /// <summary>
        /// The working rate limits for one channel. Each bound records the channel that caused it,
        /// which the error messages name.
        /// </summary>
        private sealed class ChannelRateLimits
        {
            #region Private Fields

            private int m_calculatedRate;

            #endregion

            #region Constructors

            public ChannelRateLimits()
            {
            }

            #endregion

            #region Public Properties

            public int MinRate { get; set; }

            public int MaxRate { get; set; }

            public int PreferredRate { get; set; }

            public int MinimumPreferredRate { get; set; }

            /// <summary>
            /// The setter is private so that RestrictRate can withdraw a rate while the old value
            /// stays stored.
            /// </summary>
            public bool HasCalculatedRate { get; private set; }

            public int CalculatedRate
            {
                get
                {
                    return m_calculatedRate;
                }
                // Any assignment marks the rate as calculated, so assigning the current value
                // still counts as setting it.
                set
                {
                    HasCalculatedRate = true;
                    m_calculatedRate = value;
                }
            }

            public ChannelKey MinCause { get; set; }

            public ChannelKey MaxCause { get; set; }

            public ChannelKey PreferredCause { get; set; }

            public ChannelKey CalculatedRateCause { get; set; }
            #endregion

            #region Public Methods

            /// <summary>
            /// Narrows the range towards the other limits: raises the minimum, lowers the maximum,
            /// raises both preferred values, and takes the other's calculated rate if it has one.
            /// Example: this [100, 1000] merged with [200, 800] becomes [200, 800] with the other's
            /// causes. Changes to the preferred values alone do not count as changed.
            /// </summary>
            public bool Intersect( ChannelRateLimits newLimits )
            {
                bool changed = false;

                if( MinRate < newLimits.MinRate )
                {
                    MinRate = newLimits.MinRate;
                    MinCause = newLimits.MinCause;
                    changed = true;
                }

                if( MaxRate > newLimits.MaxRate )
                {
                    MaxRate = newLimits.MaxRate;
                    MaxCause = newLimits.MaxCause;
                    changed = true;
                }

                if( PreferredRate < newLimits.PreferredRate )
                {
                    PreferredRate = newLimits.PreferredRate;
                    PreferredCause = newLimits.PreferredCause;
                }

                if( MinimumPreferredRate < newLimits.MinimumPreferredRate )
                {
                    MinimumPreferredRate = newLimits.MinimumPreferredRate;
                }

                if( newLimits.HasCalculatedRate )
                {
                    CalculatedRate = newLimits.CalculatedRate;
                    CalculatedRateCause = newLimits.CalculatedRateCause;
                    changed = true;
                }

                // The merged rate may now lie outside the narrowed range.
                RestrictRate();
                return changed;
            }

            /// <summary>
            /// A rate above the maximum is withdrawn, and one below the minimum is raised to it.
            /// Example: with a range of 100 to 500, a rate of 50 becomes 100, and a rate of 600 is
            /// marked as not calculated.
            /// </summary>
            internal bool RestrictRate()
            {
                bool result = false;

                if( HasCalculatedRate )
                {
                    if( CalculatedRate > MaxRate )
                    {
                        HasCalculatedRate = false;
                    }

                    if( CalculatedRate < MinRate )
                    {
                        // Assigning through the setter also sets HasCalculatedRate again, even if
                        // the check above had just cleared it.
                        CalculatedRate = MinRate;
                    }
                }

                return result;
            }

            public override string ToString()
            {
                if( HasCalculatedRate )
                {
                    return string.Format( CultureInfo.InvariantCulture,
                         "{0}Hz ({1}) -> {2}Hz ({3}), Pref {4}Hz ({5}), Min Pref {6} : Calculated {7}Hz",
                         MinRate,
                         MinCause.Name,
                         MaxRate,
                         MaxCause.Name,
                         PreferredRate,
                         PreferredCause.Name,
                         MinimumPreferredRate,
                         CalculatedRate );
                }

                return string.Format( CultureInfo.InvariantCulture,
                     "{0}Hz ({1}) -> {2}Hz ({3}), Pref {4}Hz ({5}), Min Pref {6}",
                     MinRate,
                     MinCause.Name,
                     MaxRate,
                     MaxCause.Name,
                     PreferredRate,
                     PreferredCause.Name,
                     MinimumPreferredRate );
            }

            public ChannelRateLimits Clone()
            {
                // The backing field is copied directly so that the calculated flag keeps its own
                // value rather than being forced true by the setter.
                return new ChannelRateLimits
                {
                    MinRate = MinRate,
                    MaxRate = MaxRate,
                    MinCause = MinCause,
                    MaxCause = MaxCause,
                    PreferredRate = PreferredRate,
                    MinimumPreferredRate = MinimumPreferredRate,
                    PreferredCause = PreferredCause,
                    HasCalculatedRate = HasCalculatedRate,
                    m_calculatedRate = m_calculatedRate,
                };
            }
            #endregion
        }

        /// <summary>
        /// Orders ChannelInfo entries by channel key; used to sort m_items.
        /// </summary>
        private sealed class ChannelInfoComparer : IComparer<ChannelInfo>
        {
            #region Constructors

            public ChannelInfoComparer()
            {
            }

            #endregion

            #region Comparer<ChannelInfo> Members

            [SuppressMessage( "Microsoft.Design",
                "CA1062:Validate arguments of public methods",
                MessageId = "1" )]
            [SuppressMessage( "Microsoft.Design",
                "CA1062:Validate arguments of public methods",
                MessageId = "0" )]
            public int Compare( ChannelInfo x, ChannelInfo y )
            {
                return ResourceKeyComparer<ChannelKey>.Default.Compare( x.Channel, y.Channel );
            }

            #endregion
        }

        /// <summary>
        /// Lets BinarySearch compare stored entries against a key without building a ChannelInfo: a
        /// null argument stands for the channel being sought.
        /// </summary>
        private sealed class ChannelInfoFinder : IComparer<ChannelInfo>
        {
            #region Private Fields

            private readonly ChannelKey m_channel;

            #endregion

            #region Constructors

            public ChannelInfoFinder( ChannelKey channel )
            {
                m_channel = channel;
            }
            #endregion

            #region IComparer<ChannelInfo> Members

            public int Compare( ChannelInfo x, ChannelInfo y )
            {
                ChannelKey xChannel = x != null ? x.Channel : m_channel;
                ChannelKey yChannel = y != null ? y.Channel : m_channel;

                return ResourceKeyComparer<ChannelKey>.Default.Compare( xChannel, yChannel );
            }

            #endregion
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Sorted by ObtainChannels; LookupChannel relies on that order.
        /// </summary>
        private readonly List<ChannelInfo> m_items = new List<ChannelInfo>();
        private static readonly ChannelInfoComparer s_channelInfoComparer = new ChannelInfoComparer();
        /// <summary>
        /// The comparer is a static field, so it is set before this instance field is initialised.
        /// </summary>
        private readonly Dictionary<ChannelKey, ChannelRateLimits> m_rates = new Dictionary<ChannelKey, ChannelRateLimits>( s_channelKeyComparer );

        private static readonly ResourceKeyComparer<ChannelKey> s_channelKeyComparer = ResourceKeyComparer<ChannelKey>.Default;

        // Debugging state
        private int m_debugIndent;
        /// <summary>
        /// True only after a Validate run in which every stage succeeded; Clear resets it.
        /// </summary>
        private bool m_validatedRates;

        #endregion

        #region Private-Conditional Methods

        /// <summary>
        /// Calls to this method are compiled only when RATE_ALGORITHM_DEBUG is defined.
        /// </summary>
        [Conditional( "RATE_ALGORITHM_DEBUG" )]
        [SuppressMessage( "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic" )]
        protected void OutputDebugMessage( string message )
        {
        }

        [Conditional( "RATE_ALGORITHM_DEBUG" )]
        private void IncreaseDebugIndent()
        {
            m_debugIndent++;
        }

        [Conditional( "RATE_ALGORITHM_DEBUG" )]
        private void DecreaseDebugIndent()
        {
            m_debugIndent--;
        }

        /// <summary>
        /// Compiled only under BASIC_RATE_ALGORITHM_DEBUG; asserts that a calculated rate's cause
        /// has the same name as its channel.
        /// </summary>
        [Conditional( "BASIC_RATE_ALGORITHM_DEBUG" )]
        private static void ReportRateDebug( KeyValuePair<ChannelKey, ChannelRateLimits> pair )
        {
            if( pair.Value.HasCalculatedRate )
            {
                Debug.Assert( pair.Key.Name == pair.Value.CalculatedRateCause.Name );
            }
        }
        #endregion
    }
}
