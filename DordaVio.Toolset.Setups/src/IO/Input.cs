/*
 * Abstract base for a setup element that owns port channels, split into raw and normal ports, and
 * stores itself in a versioned binary format. Subclasses call RegisterPort, which hooks each
 * port's change event to clear a cached "ports required on system" flag. Requirement validation
 * walks port consumers into m_portConsumers, and the setup event handlers hooked in OnInitialized
 * use that set to clear the cache and add this input to the change arguments.
 * DetermineRawOrNormalizedChannelRequiredOnBox picks, from how channels are consumed, whether the
 * raw or the normalized channel must be required.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.RateTables;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.IO
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class Input : RateDeterminedIOElement
    {
        #region Constants

        /// <summary>
        /// Written ahead of the base data; Deserialize accepts this version or any lower one.
        /// </summary>
        private const int s_currentVersion = 1;

        #endregion Constants

        #region Fields

        /// <summary>
        /// Normal ports, the only ones reported by GetProducedChannels.
        /// </summary>
        private readonly Collection<Channel> m_ports = new Collection<Channel>();
        /// <summary>
        /// Raw ports, which GetPorts enumerates but GetProducedChannels does not.
        /// </summary>
        private readonly Collection<Channel> m_rawPorts = new Collection<Channel>();
        /// <summary>
        /// Keys of math node providers reached, directly or in a chain, from consumers of any port;
        /// rebuilt by ObtainConsumers on each requirement validation.
        /// </summary>
        private readonly HashSet<ChannelKey> m_portConsumers = new HashSet<ChannelKey>(ResourceKeyComparer<ChannelKey>.Default);

        /// <summary>
        /// Null means not yet computed or invalidated; a stored false is also cached.
        /// </summary>
        private bool? m_arePortsRequiredOnSystem;

        #endregion Fields

        #region Constructors

        protected Input(string name, string description, int minRate, int maxRate) : base(name, description,
                                                                                          minRate, maxRate)
        { }

        #endregion Constructors

        #region Methods

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Read first because Serialize writes the version before the base data.
            var version = reader.ReadInt32();

            // Older streams load; a stream with version 2 throws while s_currentVersion is 1.
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Must come before base.Serialize, or Deserialize would read base data as the version.
            writer.Write(s_currentVersion);

            base.Serialize(writer);
        }

        #endregion Methods

        #region Properties

        protected override Type ResourceKeyType
        {
            get { return typeof(InputKey); }
        }

        /// <summary>
        /// Cached result, cleared when any port raises IsRequiredOnSystemChanged. A resource change
        /// to a tracked provider key also clears it.
        /// </summary>
        protected bool ArePortsRequiredOnSystem
        {
            get
            {
                // Recomputed only after an invalidation, so repeated reads do not rescan
                // consumers.
                if (!m_arePortsRequiredOnSystem.HasValue)
                {
                    var required = false;

                    foreach (var port in GetPorts())
                    {
                        if (port.IsRequiredOnSystem)
                        {
                            required = true;

                            break;
                        }

                        // Consumers beneath the port itself or beneath this input are filtered
                        // out, so the input's own structure cannot make its ports required.
                        var portKey = new ChannelKey(port.Name);
                        var consumers = Setup.GetResourceConsumers(portKey)
                                             .Where(consumer =>
                                                    !consumer.GetAncestors(true).Any(item => ReferenceEquals(item, port)) &&
                                                    !consumer.GetAncestors(true).Any(item => ReferenceEquals(item, this)));

                        // A remaining consumer at standard speed that is not an IORequirement
                        // counts as requiring the port, which ends the scan.
                        if (portKey.IsConsumedAtStandardSpeedExcludingType<IORequirement>(consumers))
                        {
                            required = true;

                            break;
                        }
                    }

                    m_arePortsRequiredOnSystem = required;
                }

                return m_arePortsRequiredOnSystem.Value;
            }
        }

        #endregion Properties

        #region Event Handling

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // These handlers compare changes against m_portConsumers, which stays empty until
            // OnValidateRequirements has run.
            Setup.ResourcesChanged += Setup_ResourcesChanged;
            Setup.ResourceConsumersChanged += Setup_ResourceConsumersChanged;
        }

        [Obsolete("Use the version of this method that states whether a port is raw", true)]
        protected void RegisterPort(Channel port)
        {
            RegisterPort(port, false);
        }

        protected void RegisterPort(Channel port, bool isRawPort)
        {
            if (port == null)
            {
                throw new ArgumentNullException("port");
            }

            // Registering the same port twice adds it twice and subscribes the handler twice.
            port.IsRequiredOnSystemChanged += port_IsRequiredOnSystemChanged;

            // The flag only chooses the collection; both kinds feed ArePortsRequiredOnSystem and
            // ObtainConsumers.
            if (isRawPort)
            {
                m_rawPorts.Add(port);
            }
            else
            {
                m_ports.Add(port);
            }
        }

        private void port_IsRequiredOnSystemChanged(object sender, EventArgs e)
        {
            // Cleared before raising the event so listeners reading ArePortsRequiredOnSystem get a
            // fresh value.
            m_arePortsRequiredOnSystem = null;

            OnIsRequiredOnSystemChanged(EventArgs.Empty);
        }

        #endregion Event Handling

        #region Methods (Exposed)

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected IEnumerable<Channel> GetPorts()
        {
            // Lazy iterator, raw ports first, reflecting the collections as they are when
            // enumerated.
            foreach (var port in m_rawPorts)
            {
                yield return port;
            }

            foreach (var port in m_ports)
            {
                yield return port;
            }
        }

        /// <summary>
        /// Sealed so subclasses cannot add raw ports to the produced channels.
        /// </summary>
        protected sealed override IEnumerable<ChannelKey> GetProducedChannels()
        {
            foreach (var port in m_ports)
            {
                yield return new ChannelKey(port.Name);
            }
        }

        /// <summary>
        /// Returns null when both channels are null, or when the raw channel has no outside
        /// consumers, the normalized channel has consumers and every one sits under a math node
        /// provider, rate entry or sensor, and none of them runs at standard speed.
        /// </summary>
        protected ChannelKey DetermineRawOrNormalizedChannelRequiredOnBox(Channel rawChannel, Channel normalizedChannel, bool normalizedChannelUsesNullNormalization)
        {
            ChannelKey rateSelect = null;
            ChannelKey rawChannelKey;

            if (rawChannel != null)
            {
                rawChannelKey = new ChannelKey(rawChannel.Name);

                if (normalizedChannel != null)
                {
                    var rawChannelConsumers = Setup.GetResourceConsumers(rawChannelKey);

                    // Any consumer of the raw key other than the two channels, this input or an
                    // IORequirement means the raw data itself is needed.
                    if (!rawChannelConsumers.Any(consumer => !ReferenceEquals(consumer, normalizedChannel) &&
                                                             !ReferenceEquals(consumer, rawChannel) &&
                                                             !ReferenceEquals(consumer, this) &&
                                                             !(consumer is IORequirement)))
                    {
                        var normalizedChannelKey = new ChannelKey(normalizedChannel.Name);

                        // With null normalization the normalized channel is chosen without
                        // inspecting its consumers.
                        if (normalizedChannelUsesNullNormalization)
                        {
                            rateSelect = normalizedChannelKey;
                        }
                        else
                        {
                            var normalizedChannelConsumers = Setup.GetResourceConsumers(normalizedChannelKey)
                                .Where(consumer => !ReferenceEquals(consumer, normalizedChannel) &&
                                                   !ReferenceEquals(consumer, this)).ToList();

                            // A normalized channel that nothing outside itself and this input
                            // consumes is chosen by default.
                            if (!normalizedChannelConsumers.Any())
                            {
                                rateSelect = normalizedChannelKey;
                            }
                            else if (normalizedChannelConsumers.Any(consumer =>
                                        {
                                            // A consumer outside any math node provider, rate
                                            // entry or sensor makes the speed test below decide.
                                            var provider = consumer.GetAncestors(true).ToList();
                                            return !provider.OfType<IMathNodeProvider>().Any() &&
                                                   !provider.OfType<RateEntry>().Any() &&
                                                   !provider.OfType<Sensor>().Any();
                                        }))
                            {
                                // Needed at both high and standard speed, the raw channel is
                                // required; at either speed alone, the normalized one.
                                if (normalizedChannelKey.IsConsumedAtHighSpeedExcludingType<IORequirement>(normalizedChannelConsumers) &&
                                    normalizedChannelKey.IsConsumedAtStandardSpeedExcludingType<IORequirement>(normalizedChannelConsumers))
                                {
                                    rateSelect = rawChannelKey;
                                }
                                else
                                {
                                    rateSelect = normalizedChannelKey;
                                }
                            }
                            else if (normalizedChannelKey.IsConsumedAtStandardSpeedExcludingType<IORequirement>(normalizedChannelConsumers))
                            {
                                rateSelect = rawChannelKey;
                            }
                        }
                    }
                    else
                    {
                        // The raw channel has outside consumers, so it wins regardless of the
                        // normalized channel.
                        rateSelect = rawChannelKey;
                    }
                }
                else
                {
                    // No normalized channel exists, so the raw one is the only choice.
                    rateSelect = rawChannelKey;
                }
            }
            else if (normalizedChannel != null)
            {
                // Only a normalized channel exists.
                rateSelect = new ChannelKey(normalizedChannel.Name);
            }

            return rateSelect;
        }

        #endregion Methods (Exposed)

        protected override IEnumerable<ValidationResult> OnValidateRequirements(
            IEnumerable<ResourceRequirement> resourceRequirements)
        {
            // Refreshed before base validation so later resource events are matched against the
            // current consumer graph.
            ObtainConsumers();

            return base.OnValidateRequirements(resourceRequirements);
        }

        private void ObtainConsumers()
        {
            // Cleared so providers no longer consuming any port drop out.
            m_portConsumers.Clear();

            foreach (var port in GetPorts())
            {
                var key = new ChannelKey(port.Name);

                ObtainPortConsumers(Setup.GetResourceConsumers(key));
            }
        }

        private void ObtainPortConsumers(IEnumerable<SetupElement> consumers)
        {
            foreach (var consumer in consumers)
            {
                // Only the first IMathNodeProvider ancestor of each consumer is followed.
                var provider = consumer.GetAncestors(true).OfType<IMathNodeProvider>().FirstOrDefault();

                if (provider != null)
                {
                    // The cast throws InvalidCastException if the provider is not a Resource.
                    var providerName = ((Resource)provider).Name;

                    // Providers without a name cannot be keyed and are skipped, together with
                    // their downstream consumers.
                    if (!string.IsNullOrEmpty(providerName))
                    {
                        var providerKey = new ChannelKey(providerName);

                        // The membership check stops recursion on cycles and repeats; for port to
                        // provider A to provider B, both A and B are added, once each.
                        if (!m_portConsumers.Contains(providerKey, ResourceKeyComparer<ChannelKey>.Default))
                        {
                            m_portConsumers.Add(providerKey);

                            ObtainPortConsumers(Setup.GetResourceConsumers(providerKey));
                        }
                    }
                }
            }
        }

        #region Event Handling

        void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
        {
            // Only changes that involve channel keys can affect tracked providers.
            if (e.ContainsType<ChannelKey>())
            {
                foreach (var key in m_portConsumers)
                {
                    // An added or removed key matching any tracked provider invalidates the flag;
                    // the break does this at most once per event.
                    if (e.Added.OfType<ChannelKey>().Contains(key, ResourceKeyComparer<ChannelKey>.Default) ||
                        e.Removed.OfType<ChannelKey>().Contains(key, ResourceKeyComparer<ChannelKey>.Default))
                    {
                        e.Add(this);

                        m_arePortsRequiredOnSystem = null;

                        OnIsRequiredOnSystemChanged(EventArgs.Empty);

                        break;
                    }
                }
            }
        }

        void Setup_ResourceConsumersChanged(object sender, ResourceConsumersChangedEventArgs e)
        {
            // Unlike ResourcesChanged, a consumer change on a tracked key adds this input to the
            // arguments but leaves the cached flag intact.
            if (e.ContainsType<ChannelKey>() &&
                m_portConsumers.Contains<ResourceKey>(e.Changed))
            {
                e.Add(this);
            }
        }

        #endregion Event Handling
    }
}
