/*
 * Registers a channel usage resolver that counts a channel identifier as in use only when the
 * setup resolves its name to a Channel whose quantity equals the identifier's quantity.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Metadata.Core.Channels {
  internal sealed class ChannelUsageResolver : Toolset.Setups.Channels.ChannelUsageResolver {
    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    public static void Register() {
      Toolset.Setups.Channels.ChannelUsageResolver.Register(new ChannelUsageResolver());
    }

    private ChannelUsageResolver() {
    }

    protected override bool ChannelIsInUse(ISetup setup, ChannelIdentifier identifier) {
      if (setup == null) {
        throw new ArgumentNullException("setup");
      }
      if (identifier == null) {
        throw new ArgumentNullException("identifier");
      }

      Channel setupChannel = setup.ResolveResource(new ChannelKey(identifier.Name)) as Channel;
      // A name match whose quantity differs, or a resolved resource that is not a Channel, counts
      // as not in use.
      return setupChannel != null && setupChannel.Quantity == identifier.Quantity;
    }
  }
}
