using System;
using System.Collections.Generic;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents a mechanism that calculates the appopriate rates for all channels that exist within a setup.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class RateCalculator : RateAlgorithm
    {
        /// <summary>
        /// The setup that is being analyzed.
        /// </summary>
        private readonly Setup m_setup;
        /// <summary>
        /// The action that should be called when errors are encountered.
        /// </summary>
        private readonly Action<ValidationResult> m_addError;
        /// <summary>
        /// Stores cached channel instances.
        /// </summary>
        private readonly ChannelCache m_channelCache;
        /// <summary>
        /// Stores cached channel dependencies.
        /// </summary>
        private readonly ChannelDependencyCache m_dependencyCache;
        /// <summary>
        /// A setup element that should be the default for errors not associated with an specific channel
        /// </summary>
        private readonly SetupElement m_defaultErrorElement;

        /// <summary>
        /// Initializes a new instance of the <see cref="RateCalculator"/> class.
        /// </summary>
        /// <param name="setup">
        /// The <see cref="Setup"/> that is being analyzed.
        /// </param>
        /// <param name="addError">
        /// A delegate that will be invoked when the rate calculator needs to report on errors in the structure of the
        /// <paramref name="setup"/>.
        /// </param>
        [Obsolete("Use the constructor that passes a default error element",true)]
        public RateCalculator(Setup setup, Action<ValidationResult> addError)
        {
            // This obsolete constructor leaves m_defaultErrorElement null, which means messages
            // with no element are ignored.
            if (setup == null) throw new ArgumentNullException("setup");
            if (addError == null) throw new ArgumentNullException("addError");

            m_setup = setup;
            m_addError = addError;

            // The dependency cache shares this channel cache, so lookups from either path reuse
            // and replace the same single cached entry.
            m_channelCache = new ChannelCache(setup);
            m_dependencyCache = new ChannelDependencyCache(setup, m_channelCache);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RateCalculator"/> class.
        /// </summary>
        /// <param name="setup">
        /// The <see cref="Setup"/> that is being analyzed.
        /// </param>
        /// <param name="defaultErrorElement">
        /// The <see cref="SetupElement"/> that should be used for errors that are not determinuig a specific channel
        /// </param>
        /// <param name="addError">
        /// A delegate that will be invoked when the rate calculator needs to report on errors in the structure of the
        /// <paramref name="setup"/>.
        /// </param>
        public RateCalculator(Setup setup, SetupElement defaultErrorElement, Action<ValidationResult> addError)
        {
            if (setup == null) throw new ArgumentNullException("setup");
            // A non-null default element guarantees that element-less errors are always reported
            // when this constructor is used.
            if (defaultErrorElement == null) throw new ArgumentNullException("defaultErrorElement");
            if (addError == null) throw new ArgumentNullException("addError");

            m_setup = setup;
            m_defaultErrorElement = defaultErrorElement;
            m_addError = addError;

            m_channelCache = new ChannelCache(setup);
            m_dependencyCache = new ChannelDependencyCache(setup, m_channelCache);
        }

        /// <summary>
        /// Clears all cached metadata.
        /// </summary>
        /// <filterpriority>0</filterpriority>
        public override void Clear()
        {
            // Base state is cleared first, then the dependency caches. The one-entry channel cache
            // is not cleared here and keeps its last channel until a different name is requested.
            base.Clear();
            m_dependencyCache.Clear();
        }

        /// <summary>
        /// When overriden, returns the keys of all channels that exist within the configuration.
        /// </summary>
        /// <returns>
        /// A collection of the channel keys.
        /// </returns>
        protected override IEnumerable<ChannelKey> GetChannels()
        {
            // Only channel keys that the setup can resolve are fed to the algorithm.
            return m_setup.GetResolvableResourceKeys<ChannelKey>();
        }

        /// <summary>
        /// When overriden, returns the synchronization input of the specific channel.
        /// </summary>
        /// <param name="channel">
        /// The channel to retrieve input information about.
        /// </param>
        /// <returns>
        /// The key of the channel that should be used as a synchronization reference for all samples of 
        /// <paramref name="channel"/>, or a null reference if no value is present. Null will be returned if and only
        /// if the <paramref name="channel"/> is not a math channel, the math does not have a synchronization input,
        /// or the key refers to a channel that cannot be found.
        /// </returns>
        protected override ChannelKey GetKeyInput(ChannelKey channel)
        {
            var key = default(ChannelKey);
            var mathChannel = m_channelCache.GetMathChannel(channel);
            if (mathChannel != null)
                key = (mathChannel as IMathNodeProvider).GetKeyInput();
            return key;
        }

        /// <summary>
        /// When overriden, returns the inputs used by the specific channel.
        /// </summary>
        /// <param name="channel">
        /// The channel to retrieve input information about.
        /// </param>
        /// <returns>
        /// A dictionary of the keys of channels that are used by the <paramref name="channel"/>, paired with the
        /// number of samples of each channel that are needed by the <paramref name="channel"/> to produce each sample
        /// of the <paramref name="channel"/>.
        /// </returns>
        protected override IDictionary<ChannelKey, int> GetChannelInputs(ChannelKey channel)
        {
            return m_dependencyCache.GetChannelInputs(channel);
        }

        /// <summary>
        /// When overriden, returns the element that should be highlighted as the source of a preferred rate.
        /// </summary>
        /// <param name="channelKey">
        /// The channel key.
        /// </param>
        /// <returns>
        /// The element that should be highlighted as the source of a preferred rate.This will traditionally be the
        /// math channel that produces the <paramref name="channelKey"/>, or for raw channels it should be the
        /// <see cref="Acquisition"/>.
        /// </returns>
        protected override SetupElement GetElementRequiringPreferredRate(ChannelKey channelKey)
        {
            var element = default(SetupElement);
            Channel channel = m_channelCache.GetChannel(channelKey);
            // Any resolved channel, raw or math. The result is null only when the key does not
            // resolve.
            if (channel != null)
                element = channel.ElementRequiringPreferredRate;
            return element;
        }

        /// <summary>
        /// When overriden, returns the elements that use the specified channel.
        /// </summary>
        /// <param name="channel">
        /// The channel to retrieve information about.
        /// </param>
        /// <returns>
        /// A collection of the keys of elements that use the specified <paramref name="channel"/>.
        /// </returns>
        protected override IEnumerable<ChannelKey> GetChannelConsumers(ChannelKey channel)
        {
            return m_dependencyCache.GetChannelConsumers(channel);
        }

        /// <summary>
        /// When overridden, returns true if the specified <paramref name="channel"/> has any inputs.
        /// </summary>
        /// <param name="channel">
        /// The channel to check for inputs.
        /// </param>
        /// <returns>
        /// True if <paramref name="channel"/> has any inputs; otherwise false.
        /// </returns>
        protected override bool HasChannelInputs(ChannelKey channel)
        {
            return m_dependencyCache.HasChannelInputs(channel);
        }

        /// <summary>
        /// When overridden, returns true if the specified <paramref name="channel"/> has any consumers.
        /// </summary>
        /// <param name="channel">
        /// The channel to check for consumers.
        /// </param>
        /// <returns>
        /// True if <paramref name="channel"/> has any consumers; otherwise false.
        /// </returns>
        protected override bool HasChannelConsumers(ChannelKey channel)
        {
            return m_dependencyCache.HasChannelConsumers(channel);
        }

        /// <summary>
        /// Gets the fixed rate, if any, of the specified <paramref name="channel"/>.
        /// </summary>
        /// <param name="channel">
        /// The channel to search for a fixed rate.
        /// </param>
        /// <param name="rate">
        /// When this method returns, contains the fixed rate, if any, for <paramref name="channel"/>.
        /// </param>
        /// <returns>
        /// True if the channel has a fixed rate; otherwise false.
        /// </returns>
        protected override bool GetFixedRate(ChannelKey channel, out int rate)
        {
            var returnVal = default(bool);
            // GetMathChannel only checks for IMathNodeProvider, so a provider that is not a
            // MathChannel ends up null here and is treated as having no fixed rate.
            var math = m_channelCache.GetMathChannel(channel) as MathChannel;

            if (math != null)
            {
                switch (math.RateMode)
                {
                    // FixedRate mode passes the math channel's configured Rate through unchanged.
                    case MathChannelRateMode.FixedRate:
                        rate = math.Rate;
                        returnVal = true;
                        break;
                    // With no key input assigned, the channel is reported as having a fixed rate
                    // of 0. When a key input is assigned, the rate is left for the algorithm to
                    // work out from that input.
                    case MathChannelRateMode.KeyInput:
                        // KeyInput is not a fixed rate unless no key input is assigned.
                        if (math.KeyInput != null)
                        {
                            rate = 0;
                            returnVal = false;
                        }
                        else
                        {
                            rate = 0;
                            returnVal = true;
                        }
                        break;
                    default:
                        // Any rate mode not handled above causes an exception rather than a silent
                        // default.
                        throw new UnexpectedEnumValueException("mathChannel.RateMode", (int)math.RateMode, typeof(MathChannelRateMode));
                }
            }
            else
            {
                // Non-math channels, and channels that do not resolve, never report a fixed rate.
                rate = 0;
                returnVal = false;
            }

            return returnVal;
        }

        /// <summary>
        /// When overriden, returns the maximum rate of the specified <paramref name="channel"/>.
        /// </summary>
        /// <param name="channel">
        /// The channel to retrieve the rate from.
        /// </param>
        /// <returns>
        /// The maximum integral rate of the specified <paramref name="channel"/>.
        /// </returns>
        protected override int GetChannelMaximumRate(ChannelKey channel)
        {
            // The channel must resolve. If the key does not resolve, GetChannel returns null and
            // this line throws NullReferenceException. The same holds for the other rate getters
            // below.
            return m_channelCache.GetChannel(channel).MaximumRate;
        }

        /// <summary>
        /// When overriden, returns the minimum rate of the specified <paramref name="channel"/>.
        /// </summary>
        /// <param name="channel">
        /// The channel to retrieve the rate from.
        /// </param>
        /// <returns>
        /// The minimum integral rate of the specified <paramref name="channel"/>.
        /// </returns>
        protected override int GetChannelMinimumRate(ChannelKey channel)
        {
            return m_channelCache.GetChannel(channel).MinimumRate;
        }

        /// <summary>
        /// When overriden, returns the preferred rate of the specified <paramref name="channel"/>.
        /// </summary>
        /// <param name="channel">
        /// The channel to retrieve the rate from.
        /// </param>
        /// <returns>
        /// The preferred integral rate of the specified <paramref name="channel"/>.
        /// </returns>
        protected override int GetChannelPreferredRate(ChannelKey channel)
        {
            return m_channelCache.GetChannel(channel).PreferredRate;
        }

        /// <summary>
        /// When overriden, returns the minimum preferred rate of the specified <paramref name="channel"/>.
        /// </summary>
        /// <param name="channel">
        /// The channel to retrieve the rate from.
        /// </param>
        /// <returns>
        /// The minimum preferred integral rate of the specified <paramref name="channel"/>.
        /// </returns>
        protected override int GetChannelMinimumPreferredRate(ChannelKey channel)
        {
            return m_channelCache.GetChannel(channel).MinimumPreferredRate;
        }

        /// <summary>
        /// When overriden, handles an error that is tied to a specific channel (not a setup element).
        /// </summary>
        /// <param name="channel">
        /// The channel that is causing the error.
        /// </param>
        /// <param name="message">
        /// The error or warning message.
        /// </param>
        /// <param name="severity">
        /// The severity of the issue, describing how severely the algorithm and its results are impacted
        /// by this message.
        /// </param>
        protected override void OnError(ChannelKey channel, string message, ValidationSeverity severity)
        {
            // The error is attached to whatever element the key resolves to in the setup.
            m_addError(new ValidationResult(m_setup.ResolveResource(channel), message, severity));
        }

        /// <summary>
        /// When overriden, handles an error that occurs on a setup element.
        /// </summary>
        /// <param name="element">
        /// The setup element on which the error occurred.
        /// </param>
        /// <param name="message">
        /// The error or warning message.
        /// </param>
        /// <param name="severity">
        /// The severity of the issue, describing how severely the algorithm and its results are impacted
        /// by this message.
        /// </param>
        protected override void OnError(SetupElement element, string message, ValidationSeverity severity)
        {
            m_addError(new ValidationResult(element, message, severity));
        }

        /// <summary>
        /// Generates a validation result for errors that do not have a particular, designated element.
        /// </summary>
        /// <param name="message">
        /// The error message to include in the validation result.
        /// </param>
        /// <param name="severity">
        /// The severity associated with the result.
        /// </param>
        protected override void OnError(String message, ValidationSeverity severity)
        {
            // When the obsolete constructor was used, there is no default element, so errors that
            // are not tied to any element are dropped without being reported.
            if (m_defaultErrorElement != null)
            {
                m_addError(new ValidationResult(m_defaultErrorElement, message, severity));
            }
        }

        /// <summary>
        /// Caches <see cref="Channel"/> instances so that there is not dictionary churn when
        /// querying the setup.
        /// </summary>
        private sealed class ChannelCache
        {
            /// <summary>
            /// The cached <see cref="Setup"/>.
            /// </summary>
            private readonly Setup m_setup;

            /// <summary>
            /// Initializes a new instance of the <see cref="ChannelCache"/> class.
            /// </summary>
            /// <param name="setup">
            /// The cached <see cref="Setup"/>.
            /// </param>
            public ChannelCache(Setup setup)
            {
                m_setup = setup;
            }

            /// <summary>
            /// Stores the last math channel that was requested.
            /// </summary>
            private Channel m_lastRequestedMathChannel;
            /// <summary>
            /// Stores the last channel that was requested.
            /// </summary>
            private Channel m_lastRequestedChannel;

            /// <summary>
            /// Gets the requested channel if it is an <see cref="IMathNodeProvider"/>.
            /// </summary>
            /// <param name="channel">
            /// The channel to query.
            /// </param>
            /// <returns>
            /// The math channel, or null if the channel is not a math channel.
            /// </returns>
            public Channel GetMathChannel(ChannelKey channel)
            {
                // Do not read m_lastRequestedMathChannel without calling CacheChannel first. It
                // may still hold the previous channel's value.
                CacheChannel(channel);
                return m_lastRequestedMathChannel;
            }

            public Channel GetChannel(ChannelKey channel)
            {
                CacheChannel(channel);
                return m_lastRequestedChannel;
            }

            private void CacheChannel(ChannelKey channel)
            {
                // This is a one-entry cache keyed by channel name. Repeated lookups of the same
                // channel skip ResolveResource, and a lookup for any other name replaces the
                // entry. If the channel does not resolve, the entry stays null, so the next call
                // resolves again.
                if (m_lastRequestedChannel == null || channel.Name != m_lastRequestedChannel.Name)
                {
                    m_lastRequestedChannel = m_setup.ResolveResource(channel) as Channel;
                    // The math slot is refreshed together with the channel slot so the two always
                    // describe the same channel. Callers read whichever slot they need right after
                    // CacheChannel.
                    m_lastRequestedMathChannel = m_lastRequestedChannel is IMathNodeProvider ? m_lastRequestedChannel : null;
                }
            }
        }

        /// <summary>
        /// Caches information about channel dependencies.
        /// </summary>
        private sealed class ChannelDependencyCache
        {
            private static readonly ResourceKeyComparer<ChannelKey> s_channelComparer = ResourceKeyComparer<ChannelKey>.Default;

            /// <summary>
            /// The setup that is being queried.
            /// </summary>
            private readonly Setup m_setup;
            /// <summary>
            /// The channel cache.
            /// </summary>
            private readonly ChannelCache m_channelCache;
            /// <summary>
            /// Stores cached input dictionaries.
            /// </summary>
            private readonly Dictionary<ChannelKey, IDictionary<ChannelKey, int>> m_inputsCache = new Dictionary<ChannelKey, IDictionary<ChannelKey, int>>(s_channelComparer);
            /// <summary>
            /// Stores cached consumer lists.
            /// </summary>
            private readonly Dictionary<ChannelKey, List<ChannelKey>> m_consumersCache = new Dictionary<ChannelKey, List<ChannelKey>>(s_channelComparer);

            /// <summary>
            /// Initializes a new instance of the <see cref="ChannelDependencyCache"/> class.
            /// </summary>
            /// <param name="setup">
            /// The <see cref="Setup"/> that is being queried.
            /// </param>
            /// <param name="channelCache">
            /// A channel cache.
            /// </param>
            public ChannelDependencyCache(Setup setup, ChannelCache channelCache)
            {
                m_setup = setup;
                m_channelCache = channelCache;
            }

            /// <summary>
            /// Clears the cached dependencies.
            /// </summary>
            public void Clear()
            {
                m_inputsCache.Clear();
                m_consumersCache.Clear();
            }

            /// <summary>
            /// Gets the inputs for the specified channel.
            /// </summary>
            /// <param name="channel">
            /// The channel to query.
            /// </param>
            /// <returns>
            /// The inputs.
            /// </returns>
            public IDictionary<ChannelKey, int> GetChannelInputs(ChannelKey channel)
            {
                return CacheChannelInputs(channel);
            }

            /// <summary>
            /// Gets the consumers for the specified channel.
            /// </summary>
            /// <param name="channel">
            /// The channel to query.
            /// </param>
            /// <returns>
            /// The consumers.
            /// </returns>
            public IEnumerable<ChannelKey> GetChannelConsumers(ChannelKey channel)
            {
                return CacheChannelConsumers(channel);
            }

            /// <summary>
            /// Gets a value indicating whether the channel has any inputs.
            /// </summary>
            /// <param name="channel">
            /// The channel to query.
            /// </param>
            /// <returns>
            /// True if there are any inputs to the channel; otherwise false.
            /// </returns>
            public bool HasChannelInputs(ChannelKey channel)
            {
                // Non-math channels get an empty dictionary, so this check never sees null.
                return CacheChannelInputs(channel).Count > 0;
            }

            /// <summary>
            /// Gets a value indicating whether the channel has any comsumers.
            /// </summary>
            /// <param name="channel">
            /// The channel to query.
            /// </param>
            /// <returns>
            /// True if there are any comsumers of the channel; otherwise false.
            /// </returns>
            public bool HasChannelConsumers(ChannelKey channel)
            {
                return CacheChannelConsumers(channel).Count > 0;
            }

            /// <summary>
            /// Caches the inputs for the specified channel.
            /// </summary>
            /// <param name="channel">
            /// The channel to cache.
            /// </param>
            /// <returns>
            /// The inputs.
            /// </returns>
            private IDictionary<ChannelKey, int> CacheChannelInputs(ChannelKey channel)
            {
                IDictionary<ChannelKey, int> inputs;
                // Results are cached per channel using the key comparer, so the second and later
                // queries for a channel return the same dictionary instance. That instance stays
                // cached until Clear is called.
                if (!m_inputsCache.TryGetValue(channel, out inputs))
                {
                    var mathNode = m_channelCache.GetMathChannel(channel);
                    if (mathNode != null)
                    {
                        // hold a reference to the channel dictionary
                        inputs = (mathNode as IMathNodeProvider).ConsumedChannelsAndRates;
                    }
                    else
                    {
                        // non-math channels cannot at the moment have inputs so we return an empty dictionary instead of a null one
                        inputs = new Dictionary<ChannelKey, int>(s_channelComparer);
                    }                    
                    // Add cannot throw here, because TryGetValue just reported that the key was
                    // missing.
                    m_inputsCache.Add(channel, inputs);
                }
                return inputs;
            }

            /// <summary>
            /// Caches the consumers for the specified channel.
            /// </summary>
            /// <param name="channel">
            /// The channel to cache.
            /// </param>
            /// <returns>
            /// The consumers.
            /// </returns>
            private List<ChannelKey> CacheChannelConsumers(ChannelKey channel)
            {
                List<ChannelKey> consumers;
                if (!m_consumersCache.TryGetValue(channel, out consumers))
                {
                    // A channel with no consumers still gets an empty list cached, so
                    // HasChannelConsumers can answer false without walking the setup again.
                    consumers = new List<ChannelKey>();

                    foreach (var resourceConsumer in m_setup.GetResourceConsumers(channel))
                    {                        
                        // Walk up the parent chain from each consuming resource to find the math
                        // channel that owns it. The loop stops at the root element, so the root
                        // itself is never examined as a possible owner.
                        for (var current = resourceConsumer; current.Parent != null; current = current.Parent)
                        {
                            var channelParent = current as Channel;

                            // Non-channel ancestors give a null here and fail the type test, so
                            // the walk just moves on to the next parent.
                            if (channelParent is IMathNodeProvider) 
                            {
                                // A math channel that consumes its own output is not listed as its
                                // own consumer, and unnamed math channels are skipped because they
                                // cannot be turned into a key.
                                if (string.IsNullOrEmpty(channelParent.Name) || channelParent.Name == channel.Name) 
                                {
                                    break;
                                }

                                // Duplicates are possible when several resources inside the same
                                // math channel consume this channel, because the list is not
                                // de-duplicated.
                                consumers.Add(new ChannelKey(channelParent.Name));                                
                                // Only the nearest enclosing math channel counts as the consumer;
                                // any math channels further up the chain are ignored.
                                break;
                            }                            
                        }
                    }
                    // The cached list is handed out directly by GetChannelConsumers. Callers that
                    // changed it would change the cached result for later queries.
                    m_consumersCache.Add(channel, consumers);
                }
                return consumers;
            }
        }
    }
}
