/*
 * A view model for a bit-field decode channel inside a CAN packet. It passes Name straight to the
 * bit-field channel content and turns that content's name, channel and protection events into
 * Name, BitFieldChannel and IsProtected property notifications. Both constructors subscribe to the
 * same three events, and Dispose removes them before the base class disposes.
 */
using System;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class DecodeBitFieldCanPacketContentViewModel : DecodeCanPacketContentViewModel
    {
        /// <summary>
        /// This is the same content handed to the base class, kept here with its bit-field type.
        /// Dispose sets it to null, which is why IsProtected and AllowChangesToProtection check it
        /// first.
        /// </summary>
        private DecodeBitFieldChannelContent m_bitFieldChannel;

        /// <summary>
        /// This is the multiplexed form: the base class stores the sequence and marks the content
        /// as multiplexed before these subscriptions are made.
        /// </summary>
        internal DecodeBitFieldCanPacketContentViewModel (CanPacketViewModel packet, MultiplexSequence sequence, DecodeBitFieldChannelContent content)
            : base (packet, sequence, content)
        {
            m_bitFieldChannel = content;

            // keep track of the bit field channel changes
            m_bitFieldChannel.NameChanged += m_bitFieldChannel_NameChanged;
            m_bitFieldChannel.ChannelChanged += m_bitFieldChannel_ChannelChanged;
            m_bitFieldChannel.IsProtectedChanged += m_bitFieldChannel_IsProtectedChanged;
        }

        internal DecodeBitFieldCanPacketContentViewModel (CanPacketViewModel packet, DecodeBitFieldChannelContent content)
            : base (packet, content)
        {
            m_bitFieldChannel = content;

            // keep track of the bit field channel changes
            m_bitFieldChannel.NameChanged += m_bitFieldChannel_NameChanged;
            m_bitFieldChannel.ChannelChanged += m_bitFieldChannel_ChannelChanged;
            m_bitFieldChannel.IsProtectedChanged += m_bitFieldChannel_IsProtectedChanged;
        }

        /// <summary>
        /// The handlers are detached before the field is cleared, so the content's events stop
        /// calling into a disposed view model.
        /// </summary>
        protected override void Dispose (bool disposing)
        {
            if (disposing && m_bitFieldChannel != null)
            {
                m_bitFieldChannel.NameChanged -= m_bitFieldChannel_NameChanged;
                m_bitFieldChannel.ChannelChanged -= m_bitFieldChannel_ChannelChanged;
                m_bitFieldChannel.IsProtectedChanged -= m_bitFieldChannel_IsProtectedChanged;
                m_bitFieldChannel = null;
            }

            base.Dispose (disposing);
        }

        /// <summary>
        /// Reads and writes go directly to the bit-field channel, and a change made there comes
        /// back as a Name notification through NameChanged.
        /// </summary>
        public override string Name
        {
            get { return m_bitFieldChannel.Name; }
            set { m_bitFieldChannel.Name = value; }
        }

        public override bool IsProtected
        {
            get { return m_bitFieldChannel != null && m_bitFieldChannel.IsProtected; }
        }

        public override bool AllowChangesToProtection
        {
            get
            {
                // Protection can only be toggled when the content is editable and the bit-field
                // channel has a dongle protection code.
                return this.Content.IsEditable && (m_bitFieldChannel != null) && m_bitFieldChannel.DongleProtectionCodeExists;
            }
        }

        private void m_bitFieldChannel_NameChanged (object sender, EventArgs e)
        {
            OnPropertyChanged (() => this.Name);
        }

        private void m_bitFieldChannel_ChannelChanged (object sender, EventArgs e)
        {
            // A channel change is reported as BitFieldChannel, which the base class reads from
            // Content.
            OnPropertyChanged (() => this.BitFieldChannel);
        }

        private void m_bitFieldChannel_IsProtectedChanged (object sender, EventArgs e)
        {
            OnPropertyChanged (() => this.IsProtected);
        }
    }
}
