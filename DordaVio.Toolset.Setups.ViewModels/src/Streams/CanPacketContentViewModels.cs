using System;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Streams;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// A content of a decoding packet that is a plain channel (the base class does all it shows).
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class DecodeGenericCanPacketContentViewModel : DecodeCanPacketContentViewModel
    {
        internal DecodeGenericCanPacketContentViewModel(CanPacketViewModel packet, MultiplexSequence sequence, PacketContent content)
            : base(packet, sequence, content)
        {
        }

        internal DecodeGenericCanPacketContentViewModel(CanPacketViewModel packet, PacketContent content)
            : base(packet, content)
        {
        }
    }

    /// <summary>
    /// The multiplex identifier of a decoding packet: the bits that say which sequence the packet carries.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class DecodeIdentifierCanPacketContentViewModel : DecodeCanPacketContentViewModel
    {
        internal DecodeIdentifierCanPacketContentViewModel(CanPacketViewModel packet, MultiplexIdentifierContent content)
            : base(packet, content)
        {
        }

        /// <summary>
        /// An identifier is no channel, so it has no name to edit.
        /// </summary>
        public override bool CanEditName
        {
            get { return false; }
        }
    }

    /// <summary>
    /// A content of an encoding packet; for a channel content, its name is that of the channel sent.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class EncodeGenericCanPacketContentViewModel : CanPacketContentViewModel
    {
        private EncodeChannelContent m_channel;

        internal EncodeGenericCanPacketContentViewModel(CanPacketViewModel packet, PacketContent content)
            : base(packet, content)
        {
            m_channel = content as EncodeChannelContent;
            if (m_channel != null)
            {
                m_channel.ChannelChanged += m_channel_ChannelChanged;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_channel != null)
            {
                m_channel.ChannelChanged -= m_channel_ChannelChanged;
                m_channel = null;
            }

            base.Dispose(disposing);
        }

        public override bool CanEditName
        {
            get { return m_channel != null; }
        }

        /// <summary>
        /// Gets or sets the name of the channel the content sends.
        /// </summary>
        public override string Name
        {
            get { return m_channel != null && m_channel.Channel != null ? m_channel.Channel.Name : string.Empty; }
            set
            {
                if (m_channel != null)
                {
                    m_channel.Channel = string.IsNullOrEmpty(value) ? null : new ChannelKey(value);
                }
            }
        }

        private void m_channel_ChannelChanged(object sender, EventArgs e)
        {
            OnNameChanged();
        }
    }

    /// <summary>
    /// A bit field content of an encoding packet; its name is that of the bit field channel sent.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class EncodeBitFieldCanPacketContentViewModel : CanPacketContentViewModel
    {
        private EncodeBitFieldChannelContent m_bitFieldChannel;

        internal EncodeBitFieldCanPacketContentViewModel(CanPacketViewModel packet, EncodeBitFieldChannelContent content)
            : base(packet, content)
        {
            m_bitFieldChannel = content;
            m_bitFieldChannel.ChannelChanged += m_bitFieldChannel_ChannelChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_bitFieldChannel != null)
            {
                m_bitFieldChannel.ChannelChanged -= m_bitFieldChannel_ChannelChanged;
                m_bitFieldChannel = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// A bit field has no data type, unit or scaling of its own to show.
        /// </summary>
        public override bool DisplayStandardProperties
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets the name of the bit field channel the content sends.
        /// </summary>
        public override string Name
        {
            get { return m_bitFieldChannel.Channel != null ? m_bitFieldChannel.Channel.Name : string.Empty; }
            set { m_bitFieldChannel.Channel = string.IsNullOrEmpty(value) ? null : new ChannelKey(value); }
        }

        private void m_bitFieldChannel_ChannelChanged(object sender, EventArgs e)
        {
            OnNameChanged();
        }
    }
}
