/*
 * Builds the comparison rendering of a channel rates node. When IsLocked is false, it adds one
 * RateTableRenderer child for each rate table, and each child is told whether protected content
 * may be shown.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.Nodes;
    using System;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class ChannelRatesNodeRenderer : SetupNodeRenderer
    {
        internal ChannelRatesNodeRenderer(ChannelRatesNode node, string hash) 
            : base(node, hash)
        {
            // A renderer whose IsLocked is true gets no rate table children.
            if (!IsLocked)
            {
                Populate(node);
            }
        }

        private void Populate(ChannelRatesNode node)
        {
            ProtectionCode channelProtection = node.Setup.ResolveResource<ProtectionCode>(ProtectionCode.ChannelProtectionKey);
            // Protected content is shown only when the setup resolves a channel protection code
            // and the current metadata context allows that code. A missing code gives false.
            bool showProtected = channelProtection != null && MetadataContext.Current.ShowProtectedContent(channelProtection.Code);

            foreach (var item in node.RateTables)
            {
                Children.Add(new RateTableRenderer(item, showProtected));
            }
        }
    }
}
