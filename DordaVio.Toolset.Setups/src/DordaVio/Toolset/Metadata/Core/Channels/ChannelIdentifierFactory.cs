/*
 * Registers a factory that builds one channel identifier for each resolved channel in a setup,
 * naming the channel together with its quantity, or with its user unit when the quantity is zero.
 */
using System;
using System.Collections.Generic;

using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.PropertyDatabases;

namespace DordaVio.Toolset.Metadata.Core.Channels
{
    using Setups;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class ChannelIdentifierFactory : DordaVio.Toolset.Setups.Channels.ChannelIdentifierFactory
    {
        /// <summary>
        /// Only Register creates an instance.
        /// </summary>
        private ChannelIdentifierFactory() { }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static void Register()
        {
            Register(new ChannelIdentifierFactory());
        }

        protected override IEnumerable<ChannelIdentifier> CreateIdentifiers(ISetup setup)
        {
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            var result = new List<ChannelIdentifier>();

            foreach (var output in setup.GetResolvedResources<Channel>())
            {
                // A Quantity of 0 chooses the UserUnit constructor; any other value chooses the
                // Quantity constructor.
                result.Add(output.Quantity == 0 ? new ChannelIdentifier(output.Name, output.UserUnit) : new ChannelIdentifier(output.Name, output.Quantity));
            }

            return result;
        }
    }
}
