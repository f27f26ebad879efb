/*
 * Renders an encoded bit field channel packet content, taking its name and identifier from the
 * linked channel.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups.Channels;
    using DordaVio.Toolset.Setups.Streams;
    using System;

    /// <summary>
    /// Renderer for an <see cref="EncodeBitFieldChannelContent"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class EncodeBitFieldChannelContentRenderer : PacketContentRenderer
    {
        internal EncodeBitFieldChannelContentRenderer(EncodeBitFieldChannelContent content)
            : base(content)
        {
            Populate(content);
        }

        private void Populate(EncodeBitFieldChannelContent content)
        {
            // Without a channel, Name and Identifier are not set here, and Position keeps the base
            // start-and-length text.
            if (content.Channel != null)
            {
                string name = content.Channel.Name;
                Name = name;
                Identifier = name;
            }
        }
    }
}
