using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Setups.RateTables;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Offers extension methods for the <see cref="ChannelKey"/> type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class ChannelKeyExtensions
    {
        /// <summary>
        /// Determines whether the specified key is consumed without an instance of <typeparamref name="TExclude"/> as ancestor of the consumer.
        /// </summary>
        /// <param name="key">The key of interest.</param>
        /// <param name="consumers">A collection of consuming elements.</param>
        /// <typeparam name="TExclude">The type that is used to determine the exclusion.</typeparam>
        /// <returns><c>true</c> if the key is consumed; otherwise, <c>false</c> is returned.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public static bool IsConsumedAtStandardSpeedExcludingType<TExclude>(this ChannelKey key, IEnumerable<SetupElement> consumers) where TExclude : SetupElement
        {
            return IsConsumedAtSpeedExcludingType<TExclude>(key, consumers, false);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public static bool IsConsumedAtHighSpeedExcludingType<TExclude>(this ChannelKey key, IEnumerable<SetupElement> consumers) where TExclude : SetupElement
        {
            return IsConsumedAtSpeedExcludingType<TExclude>(key, consumers, true);
        }

        /// <summary>
        /// Consumers that have a TExclude ancestor are skipped. A consumer counts when any
        /// RateEntry ancestor has a rate at or below the synchronous limit (standard speed) or
        /// above it (high speed). Otherwise, if the consumer feeds a named math channel, that
        /// channel's consumers are checked recursively.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public static bool IsConsumedAtSpeedExcludingType<TExclude>(this ChannelKey key, IEnumerable<SetupElement> consumers, bool highSpeed) where TExclude : SetupElement
        {
            if (consumers == null)
            {
                throw new ArgumentNullException("consumers");
            }

            return IsConsumedAtSpeedExcludingType<TExclude>(key, consumers, highSpeed, new List<ChannelKey> { key });
        }

        private static bool IsConsumedAtSpeedExcludingType<TExclude>(ChannelKey key, IEnumerable<SetupElement> consumers, bool highSpeed, List<ChannelKey> visited) where TExclude : SetupElement
        {
            bool result = false;
            foreach (var consumer in consumers)
            {
                var consumerChains = consumer.GetAncestors(true).ToList();

                if (consumerChains.OfType<TExclude>().Any())
                {
                    continue;
                }

                var consumerRates = consumerChains.OfType<RateEntry>();

                // For example, with a limit of 1000, a rate of 1000 counts as standard speed and
                // 1001 counts as high speed.
                if ((!highSpeed && consumerRates.Any(entry => entry.Rate <= ChannelRequirement.MaximumAllowedSynchronousRate)) ||
                       (highSpeed && consumerRates.Any(entry => entry.Rate > ChannelRequirement.MaximumAllowedSynchronousRate)))
                {
                    result = true;
                    break;
                }

                // The consumer might be providing input for another channel.
                var nodeProvider = consumerChains.OfType<IMathNodeProvider>().FirstOrDefault();
                if (nodeProvider != null)
                {
                    var channelName = ((Resource)nodeProvider).Name;
                    if (!string.IsNullOrEmpty(channelName))
                    {
                        var providerKey = new ChannelKey(channelName);
                        // Only consider processed keys; ignore recursions.
                        // We could potentially run into an endless recursion otherwise when a function input is used as input.
                        if (!visited.Contains(providerKey, ResourceKeyComparer<ChannelKey>.Default))
                        {
                            visited.Add(providerKey);
                            if (IsConsumedAtSpeedExcludingType<TExclude>(providerKey, consumer.Setup.GetResourceConsumers(providerKey), highSpeed, visited))
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether the specified key is consumed by an instance of the specified type.
        /// </summary>
        /// <typeparam name="T">The type of the element whose instance are checked.</typeparam>
        /// <param name="key">The key of interest.</param>
        /// <param name="consumers">A collection of consuming elements.</param>
        /// <returns><c>true</c> if the key is consumed; otherwise, <c>false</c> is returned.</returns>
        public static bool IsConsumedBy<T>(this ChannelKey key, IEnumerable<SetupElement> consumers, Func<T, bool> predicate) where T : SetupElement
        {
            if (consumers == null)
            {
                throw new ArgumentNullException("consumers");
            }

            if (predicate == null)
            {
                throw new ArgumentNullException("predicate");
            }

            return IsConsumedBy(key, consumers, predicate, new List<ChannelKey>());
        }

        private static bool IsConsumedBy<T>(ChannelKey key, IEnumerable<SetupElement> consumers, Func<T, bool> predicate, List<ChannelKey> visited) where T : SetupElement
        {
            visited.Add(key);
            var result = false;
            foreach (var consumer in consumers)
            {
                foreach (var ancestor in consumer.GetAncestors(true))
                {
                    var cast = ancestor as T;
                    if (cast != null)
                    {
                        if (!predicate(cast))
                        {
                            continue;
                        }

                        result = true;
                        break;
                    }

                    var nodeProvider = ancestor as IMathNodeProvider;
                    if (nodeProvider != null)
                    {
                        // Unlike the other checks, this one does not guard against an empty name
                        // before building the key.
                        var providerKey = new ChannelKey(((Resource)nodeProvider).Name);

                        // Only consider processed keys; ignore recursions.
                        // We could potentially run into an endless recursion otherwise when a function input is used as input.
                        if (visited.Contains(providerKey, ResourceKeyComparer<ChannelKey>.Default) || !IsConsumedBy(providerKey, consumer.Setup.GetResourceConsumers(providerKey), predicate, visited))
                        {
                            break;
                        }

                        result = true;
                        break;
                    }
                }

                if (result)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether the specified key is consumed by an instance of the specified type.
        /// </summary>
        /// <typeparam name="T">The type of the element whose instance are checked.</typeparam>
        /// <param name="key">The key of interest.</param>
        /// <param name="consumers">A collection of consuming elements.</param>
        /// <returns><c>true</c> if the key is consumed; otherwise, <c>false</c> is returned.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public static bool IsConsumedBy<T>(this ChannelKey key, IEnumerable<SetupElement> consumers) where T : SetupElement
        {
            if (consumers == null)
            {
                throw new ArgumentNullException("consumers");
            }

            return IsConsumedBy<T>(key, consumers, new List<ChannelKey>());
        }

        private static bool IsConsumedBy<T>(ChannelKey key, IEnumerable<SetupElement> consumers, List<ChannelKey> visited) where T : SetupElement
        {
            visited.Add(key);
            bool result = false;
            foreach (var consumer in consumers)
            {
                var consumerChains = consumer.GetAncestors(true).ToList();

                if (consumerChains.OfType<T>().Any())
                {
                    result = true;
                    break;
                }

                // The consumer might be providing input for another channel.
                var nodeProvider = consumerChains.OfType<IMathNodeProvider>().FirstOrDefault();
                if (nodeProvider != null)
                {
                    var providerKey = new ChannelKey(((Resource)nodeProvider).Name);
                    // Only consider processed keys; ignore recursions.
                    // We could potentially run into an endless recursion otherwise when a function input is used as input.
                    if (!visited.Contains(providerKey, ResourceKeyComparer<ChannelKey>.Default) && IsConsumedBy<T>(providerKey, consumer.Setup.GetResourceConsumers(providerKey), visited))
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }
    }
}
