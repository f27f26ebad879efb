/*
 * A view model for one decode content of a CAN packet, which can be a plain or bit-field channel,
 * a multiplex indexor or a multiplexed channel. It exposes the mux role, the mux index, a
 * bit-field toggle and a scaled default value. For channel content, the constructor subscribes to
 * the channel's events and builds Default, a FixedUnitValue that shows the raw default scaled by
 * gain and offset. Edits to Default are converted back into the raw value. Changing MuxType or
 * BitFieldsEnabled runs inside an undo token, removes the current content and adds replacement
 * content over the same start and length.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class DecodeCanPacketContentViewModel : CanPacketContentViewModel
    {
        /// <summary>
        /// The sequence constructor sets this to Multiplexed, and the other constructor sets it to
        /// Indexor for multiplex identifier content; otherwise it keeps the enum's default value.
        /// </summary>
        private CanPacketContentMuxType m_muxType;
        /// <summary>
        /// This stays null unless the content is multiplexed, and it is -1 when the sequence has no
        /// identifiers.
        /// </summary>
        private int? m_muxIndex;
        private MultiplexSequence m_sequence;
        private DecodeChannelContent m_channel;
        /// <summary>
        /// This is the scaled form of the channel's raw default, and UpdateDefault rebuilds it
        /// whenever a scaling input changes.
        /// </summary>
        private FixedUnitValue m_default;

        /// <summary>
        /// This constructor chains to the other one first, so the channel subscriptions are already
        /// made before the mux type is overridden with Multiplexed.
        /// </summary>
        protected internal DecodeCanPacketContentViewModel (CanPacketViewModel packet, MultiplexSequence sequence, PacketContent content)
            : this (packet, content)
        {
            if (sequence == null)
            {
                throw new ArgumentNullException ("sequence");
            }

            m_sequence = sequence;
            m_muxType = CanPacketContentMuxType.Multiplexed;
            // For example, a sequence whose identifiers have values 3 and 5 starts at index 3, and
            // an empty sequence gives -1.
            m_muxIndex = m_sequence.Identifiers.Any () ? m_sequence.Identifiers.First ().Value : -1;
        }

        protected internal DecodeCanPacketContentViewModel (CanPacketViewModel packet, PacketContent content) : base (packet, content)
        {
            // The as-cast gives null for content that is not a channel, and every channel-only
            // feature below then skips its work.
            m_channel = content as DecodeChannelContent;

            if (m_channel != null)
            {
                m_channel.NameChanged += m_channel_NameChanged;
                m_channel.ScaledDataTypeChanged += m_channel_ScaledDataTypeChanged;
                m_channel.UnitChanged += m_channel_UnitChanged;
                m_channel.IsProtectedChanged += m_channel_IsProtectedChanged;
                m_channel.GainChanged += m_channel_GainChanged;
                m_channel.OffsetChanged += m_channel_OffsetChanged;
                m_channel.QuantityChanged += m_channel_QuantityChanged;
                // Default is built here so that it has a value as soon as the view model exists.
                UpdateDefault ();

                // Validation errors on the channel's Default and Name appear on this view model's
                // Default and Name properties.
                this.MapPropertyErrors (() => this.Default, () => m_channel.Default);
                this.MapPropertyErrors (() => this.Name, () => m_channel.Name);
            }
            // we also support mux indexors so we have to check for those
            else if (content as MultiplexIdentifierContent != null)
            {
                m_muxType = CanPacketContentMuxType.Indexor;
            }
        }

        protected override void Dispose (bool disposing)
        {
            if (disposing && m_channel != null)
            {
                // The error mappings are removed before m_channel is cleared, because the mapping
                // lambdas read m_channel.
                this.RemovePropertyErrorsMapping (() => this.Default, () => m_channel.Default, m_channel);
                this.RemovePropertyErrorsMapping (() => this.Name, () => m_channel.Name, m_channel);
                m_channel.NameChanged -= m_channel_NameChanged;
                m_channel.ScaledDataTypeChanged -= m_channel_ScaledDataTypeChanged;
                m_channel.UnitChanged -= m_channel_UnitChanged;
                m_channel.GainChanged -= m_channel_GainChanged;
                m_channel.OffsetChanged -= m_channel_OffsetChanged;
                m_channel.QuantityChanged -= m_channel_QuantityChanged;
                m_channel = null;
            }

            base.Dispose (disposing);
        }

        public override string Name
        {
            // Content that is not a channel, such as an indexor, reports an empty name and ignores
            // any write.
            get { return (m_channel != null) ? m_channel.Name : string.Empty; }
            set { if (m_channel != null) m_channel.Name = value; }
        }

        private void m_channel_NameChanged (object sender, EventArgs e)
        {
            OnNameChanged ();
        }

        public CanPacketContentMuxType MuxType
        {
            get { return m_muxType; }
            set
            {
                // Setting the current type again does nothing, so no undo step is recorded.
                if (value != m_muxType)
                {
                    switch (value)
                    {
                        case CanPacketContentMuxType.None:
                        case CanPacketContentMuxType.Indexor:
                        case CanPacketContentMuxType.Multiplexed:
                            // The removal and the re-adding done in OnMuxTypeChanged are grouped
                            // under one undo token.
                            using (var token = Content.Setup.GetUndoToken(StreamsResources.UndoToken_SetCanPacketContentMuxType)) // undo token
                            {
                                // remove the old content
                                Remove ();

                                // set the new type
                                var oldType = m_muxType;
                                // The old type is passed on so OnMuxTypeChanged can tell whether
                                // the removed content was an indexor, which needs a new channel
                                // instead of being re-added.
                                m_muxType = value;
                                OnMuxTypeChanged (oldType);
                            }
                            break;
                        default:
                            // Any other enum value is rejected before anything is removed.
                            throw new UnexpectedEnumValueException ("value", ((int)value), typeof (CanPacketContentMuxType));
                    }
                }
            }
        }

        /// <summary>
        /// This runs after Remove has detached the old content. Going from Indexor to None adds a
        /// new channel, and going from Multiplexed to None re-adds the same content. Switching to
        /// Indexor always adds a new identifier content. Switching to Multiplexed puts either a new
        /// channel or the existing content into sequence 0.
        /// </summary>
        private void OnMuxTypeChanged (CanPacketContentMuxType oldMuxType)
        {
            switch (m_muxType)
            {
                case CanPacketContentMuxType.None:
                    m_muxIndex = null;
                    if (oldMuxType == CanPacketContentMuxType.Indexor)
                    {
                        // turn the mux indexor back into a channel content
                        var name = NumberedNameGenerator.Generate (StreamsResources.Prefix_CanChannel, Content.Setup.GetResourceKeys<ChannelKey> ().Select (k => k.Name));
                        // The new name comes from the channel prefix and the names of the existing
                        // channel keys, and the new content takes over the indexor's start and
                        // length.
                        var newContent = (DecodeChannelContent)(Packet.Packet.Contents.Add (name, PacketContentType.Channel));
                        newContent.Start = Content.Start;
                        newContent.Length = Content.Length;
                    }
                    else
                    {
                        // re-add the removed content
                        Packet.Packet.Contents.Add (Content);
                    }
                    break;
                case CanPacketContentMuxType.Indexor:
                    m_muxIndex = null;
                    // The indexor covers the same bits as the removed content.
                    var indexorName = NumberedNameGenerator.Generate (StreamsResources.Prefix_CanIndexor, Content.Setup.GetResourceKeys<ChannelKey> ().Select (k => k.Name));
                    var newIndexor = (MultiplexIdentifierContent)(Packet.Packet.Contents.Add (indexorName, PacketContentType.MultiplexIdentifier));
                    newIndexor.Start = Content.Start;
                    newIndexor.Length = Content.Length;
                    break;
                case CanPacketContentMuxType.Multiplexed:
                    // Multiplexed content always starts at index 0, which matches the sequence it
                    // is moved into.
                    m_muxIndex = 0;
                    if (oldMuxType == CanPacketContentMuxType.Indexor)
                    {
                        var name = NumberedNameGenerator.Generate (StreamsResources.Prefix_CanChannel, Content.Setup.GetResourceKeys<ChannelKey> ().Select (k => k.Name));
                        var newContent = (DecodeChannelContent)(Packet.Packet.Contents.Add (name, PacketContentType.Channel));
                        newContent.Start = Content.Start;
                        newContent.Length = Content.Length;
                        newContent.MoveToSequence (0);
                    }
                    else
                    {
                        Content.MoveToSequence (0);
                    }
                    break;
                default:
                    throw new UnexpectedEnumValueException ("m_muxType", ((int)m_muxType), typeof (CanPacketContentMuxType));
            }
        }

        public int? MuxIndex
        {
            get { return m_muxIndex; }
            // The value must not be null, and it can only be set while MuxType is Multiplexed.
            // Setting the current value again does nothing.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException ("value");
                }

                if (this.MuxType != CanPacketContentMuxType.Multiplexed)
                {
                    throw new InvalidOperationException ("This content is not multiplexed");
                }

                if (m_muxIndex != value)
                {
                    m_muxIndex = value;
                    OnMuxIndexChanged ();
                }
            }
        }

        private void OnMuxIndexChanged ()
        {
            // The content is moved only when there is no sequence, or when no identifier in the
            // current sequence already has this value. For example, with identifiers 0 and 1,
            // setting 1 only sends the notification, while setting 4 calls MoveToSequence(4).
            if (m_muxIndex != null && (m_sequence == null || !m_sequence.Identifiers.Any (i => i.Value == m_muxIndex)))
            {
                Content.MoveToSequence (m_muxIndex.Value);
            }

            OnPropertyChanged (() => this.MuxIndex);
        }
        
        public bool CanEnableBitFields
        {
            // This is true for plain or bit-field channel content unless the content is acting as
            // an indexor.
            get { return m_muxType != CanPacketContentMuxType.Indexor && ((Content as DecodeBitFieldChannelContent) != null || (Content as DecodeChannelContent) != null); }
        }

        public bool BitFieldsEnabled
        {
            get { return (Content as DecodeBitFieldChannelContent) != null; }
            set
            {
                // The content is swapped for its counterpart type under one undo token. Name,
                // start, length and default are copied over first, and then the old content is
                // removed.
                if (value != BitFieldsEnabled)
                {
                    using (var token = Content.Setup.GetUndoToken(StreamsResources.UndoToken_ToggleCanPacketContentBitFields)) // undo token
                    {
                        // The replacement content is added to the same parent container as the
                        // current content.
                        var parent = (PacketContentContainer)Content.Parent;
                        if (value)
                        {
                            var content = (DecodeChannelContent)Content;
                            var newContent = (DecodeBitFieldChannelContent)parent.Contents.Add (content.Name, PacketContentType.BitFieldChannel);
                            newContent.Start = Content.Start;
                            newContent.Length = Content.Length;
                            // The bit-field content takes the channel's default cast to uint.
                            newContent.Default = (uint)(content.Default);
                        }
                        else
                        {
                            var content = (DecodeBitFieldChannelContent)Content;
                            var newContent = (DecodeChannelContent)parent.Contents.Add (content.Name, PacketContentType.Channel);
                            newContent.Start = Content.Start;
                            newContent.Length = Content.Length;
                            newContent.Default = content.Default;
                        }
                        // remove the old content
                        Remove ();
                    }
                }
            }
        }

        public BitFieldChannel BitFieldChannel
        {
            get
            {
                if (!BitFieldsEnabled)
                {
                    // This returns null whenever the content is not a bit-field channel.
                    return null;
                }
                
                var content = (DecodeBitFieldChannelContent)Content;
                return content.Channel;
            }
        }

        public override bool CanEditMuxIndex
        {
            get { return m_muxType == CanPacketContentMuxType.Multiplexed; }
        }

        public override bool DisplayStandardProperties
        {
            // The standard properties are hidden for indexors and for bit-field content.
            get { return m_muxType != CanPacketContentMuxType.Indexor && !BitFieldsEnabled; }
        }

        public FixedUnitValue Default
        {
            get { return m_default; }
            // The ContentsChanged subscription moves from the old value to the new one, so only
            // edits to the current Default are written back to the channel.
            private set
            {
                if (m_default != null)
                {
                    m_default.ContentsChanged -= m_default_ContentsChanged;
                }
                m_default = value;
                if (m_default != null)
                {
                    m_default.ContentsChanged += m_default_ContentsChanged;
                }
                OnPropertyChanged (() => this.Default);
            }
        }

        public virtual bool IsProtected
        {
            get { return m_channel != null && m_channel.IsProtected; }
        }

        public virtual bool AllowChangesToProtection
        {
            get { return this.Content.IsEditable && (m_channel != null) && m_channel.DongleProtectionCodeExists; }
        }
                
        protected override void OnQuantityChanged ()
        {
            // A quantity change reported by the base class rebuilds Default in the same way as the
            // channel events do.
            UpdateDefault ();
        }

        private void m_channel_QuantityChanged (object sender, EventArgs e)
        {
            UpdateDefault ();
        }

        private void m_channel_OffsetChanged (object sender, EventArgs e)
        {
            UpdateDefault ();
        }

        private void m_channel_GainChanged (object sender, EventArgs e)
        {
            UpdateDefault ();
        }

        private void m_channel_UnitChanged (object sender, EventArgs e)
        {
            UpdateDefault ();
        }

        private void m_channel_ScaledDataTypeChanged (object sender, EventArgs e)
        {
            UpdateDefault ();
        }

        private void m_channel_IsProtectedChanged (object sender, EventArgs e)
        {
            OnPropertyChanged (() => this.IsProtected);
        }

        private void UpdateDefault ()
        {
            try
            {
                // The scaled value is raw times gain plus offset. For example, a raw default of
                // 100 with gain 0.5 and offset 10 shows as 60.
                Default = new FixedUnitValue (m_channel.ScaledDataType, m_channel.Quantity, m_channel.Unit, m_channel.Unit)
                {
                    Contents = ((m_channel.Default * m_channel.Gain) + m_channel.Offset)
                };
            }
            catch(ArgumentOutOfRangeException)
            {
                // If FixedUnitValue rejects the data type, quantity or value with an
                // ArgumentOutOfRangeException, there is no default to show.
                Default = null;
            }
        }

        private void m_default_ContentsChanged (object sender, EventArgs e)
        {
            // This reverses the scaling and rounds to a whole raw value. For example, 60 with gain
            // 0.5 and offset 10 gives (60 - 10) / 0.5 = 100, and 60.3 gives 100.6, which rounds to
            // 101.
            m_channel.Default = Math.Round ((m_default.Contents - m_channel.Offset) / m_channel.Gain);
            // Rebuilding Default makes it show the value implied by the rounded raw default; in
            // the example above, 60.3 becomes 60.5. The rebuild also replaces the object this
            // handler was subscribed to.
            UpdateDefault (); // just to make sure everything polls right
        }
    }
}
