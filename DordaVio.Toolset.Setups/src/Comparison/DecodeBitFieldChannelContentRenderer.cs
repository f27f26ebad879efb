/*
 * Renders a decoded bit field channel packet content with a possibly protected name, a bare
 * identifier, timeout text and one BitFieldRenderer child per bit field. Position is left as the
 * base constructor set it, from start and length only.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.Channels;
    using DordaVio.Toolset.Setups.Functions;
    using DordaVio.Toolset.Setups.Streams;
    using System;
    using System.Globalization;

    /// <summary>
    /// Renderer for an <see cref="DecodeBitFieldChannelContent"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class DecodeBitFieldChannelContentRenderer : PacketContentRenderer
    {
        internal DecodeBitFieldChannelContentRenderer(DecodeBitFieldChannelContent content)
            : base(content)
        {
            Populate(content);
        }

        private void Populate(DecodeBitFieldChannelContent content)
        {
            Name = content.IsProtected ? string.Format(CultureInfo.CurrentCulture, ComparisonResources.ProtectedFormat, content.Name) : content.Name;
            // Identifier takes the raw name, so it never carries the protected marking.
            Identifier = content.Name;
            string timeoutBehaviorString = content.TimeoutBehavior.Format();
            // For ResetToDefault, the default value is passed through the hex prefix format before
            // it goes into the timeout text. Other behaviors show only their name.
            TimeoutBehavior = content.TimeoutBehavior == Streams.TimeoutBehavior.ResetToDefault
                                  ? string.Format(CultureInfo.CurrentCulture, ComparisonResources.TimeoutFormat, timeoutBehaviorString, string.Format(CultureInfo.CurrentCulture, ComparisonResources.HexPrefixFormat, content.Default))
                                  : timeoutBehaviorString;

            // Add all bit fields.
            foreach (var item in content.BitFields)
            {
                // Children are added in the order of content.BitFields.
                Children.Add(new BitFieldRenderer(item));
            }
        }
    }
}
