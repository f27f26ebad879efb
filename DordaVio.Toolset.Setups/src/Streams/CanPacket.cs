using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups.Streams
{
    using CanPorts;
    using Channels;
    using Extensions;
    using System.Runtime.CompilerServices;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core",false)]
    public class CanPacket :
        Packet,
        ICanPacket
    {
        #region CONST

        private const int s_currentVersion = 3;
        private const int s_maxCanPacketLength = 64;
        private const int s_statusChannelRate = 10;

        #endregion

        #region STATIC

        private static readonly SmartProperty<int, CanPacket> s_id =
            CreateProperty(
            (CanPacket packet) => packet.Id,
            new PersistedIntegerData<CanPacket>((packet, id) =>
            {
                packet.OnIdChanged(EventArgs.Empty);
            }));

        private static readonly SmartProperty<CanPacketType, CanPacket> s_packetType =
            CreateProperty(
            (CanPacket packet) => packet.PacketType,
            new EnumData<CanPacket, CanPacketType>((packet, type) =>
            {
                packet.OnPacketTypeChanged(EventArgs.Empty);
            }));

        private static readonly SmartProperty<CanBitNumbering, CanPacket> s_bitNumbering =
            CreateProperty(
            (CanPacket packet) => packet.BitNumbering,
            new EnumData<CanPacket, CanBitNumbering>((packet, type) =>
            {
                packet.OnBitNumberingChanged(EventArgs.Empty);
            }));

        private static readonly SmartProperty<TimeSpan, CanPacket> s_timeout =
            CreateProperty(
            (CanPacket packet) => packet.Timeout,
            new PersistedTimeSpanData<CanPacket>((packet, timeOut) =>
            {
                packet.OnTimeoutChanged(EventArgs.Empty);
            }));

        private static readonly SmartProperty<int, CanPacket> s_overallBitPosition =
            CreateHiddenProperty(
                new PersistedIntegerData<CanPacket>(
                    (packet, overallBitPosition) =>
                    {
                        packet.OnTimeoutBitPositionChanged(EventArgs.Empty);
                    }));

        private static readonly SmartProperty<int, CanPacket> s_bitPositionInTimeoutChannel =
            CreateHiddenProperty(
                new PersistedIntegerData<CanPacket>(
                    (packet, bitPositionInTimeoutChannel) =>
                    {
                        packet.OnBitPositionInTimeoutChannelChanged(EventArgs.Empty);
                    }));

        private static readonly SmartProperty<Channel, CanPacket> s_timeoutStatusChannel =
            CreateHiddenProperty(new SmartPropertyData<CanPacket, Channel>());

        private static readonly SmartProperty<string, CanPacket> s_timeoutStatusChannelName =
            CreateProperty(
            (CanPacket packet) => packet.TimeoutStatusChannelName,
            new PersistedStringData<CanPacket>((packet, key) =>
            {
                packet.OnTimeoutStatusChannelNameChanged(EventArgs.Empty);
            }));

        private static readonly SmartProperty<ChannelRequirement, CanPacket> s_timeoutStatusChannelRequirement =
            CreateHiddenProperty(new SmartPropertyData<CanPacket, ChannelRequirement>());

        private static readonly SmartProperty<bool, CanPacket> s_hasExplicitTimeout =
            CreateProperty(
            (CanPacket packet) => packet.HasExplicitTimeout,
            new PersistedBooleanData<CanPacket>((packet, value) =>
            {
                /* Intentionally left blank */
            }));
        
        private static readonly CanIdValidation<CanPacket> s_idValidation = 
            new CanIdValidation<CanPacket>(
                (packet) =>
                {
                    // Extended packets are validated against the extended identifier range, and
                    // all other packet types against the standard range.
                    return (packet).PacketType == CanPacketType.Extended;
                });

        #endregion

        #region FIELDS

        private CanStream m_canStream;

        #endregion

        #region CTORS

        internal CanPacket(IOStreamDirection direction)
            : base(direction, true)
        {
            // These defaults are what older streams keep after Deserialize, because those fields
            // are missing from them.
            s_bitNumbering.SetValue(this, CanBitNumbering.OSEK);
            s_timeout.SetValue(this, TimeSpan.Zero);
            // The requirement object is created once here and only changes through its Key later.
            // UpdateTimeoutProperties and UpdateTimeoutStatusChannel rely on it never being null.
            s_timeoutStatusChannelRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
        }

        #endregion

        #region METHODS

        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // The version int comes first and goes through before base.Deserialize. That way a
            // newer stream is rejected before any base data is read.
            var version = reader.ReadInt32();

            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);

            s_id.Read(this, reader);
            s_packetType.Read(this, reader);

            // Fields are read in the same order Serialize writes them. Version 1 streams stop
            // after the packet type, and version 2 streams stop after the bit numbering. Fields
            // that are not read keep their constructor defaults (OSEK numbering, zero timeout).
            // New fields must be appended at the end, together with a bump of s_currentVersion.
            if (version > 1)
            {
                s_bitNumbering.Read(this, reader);

                if (version > 2)
                {
                    s_timeout.Read(this, reader);
                    s_overallBitPosition.Read(this, reader);
                    s_timeoutStatusChannelName.Read(this, reader);
                    s_hasExplicitTimeout.Read(this, reader);
                    s_bitPositionInTimeoutChannel.Read(this, reader);
                }
            }
        }

        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            // The version is always written as the current version, and all fields are written.
            // The reading order in Deserialize must match this exactly.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_id.Write(this, writer);
            s_packetType.Write(this, writer);
            s_bitNumbering.Write(this, writer);
            s_timeout.Write(this, writer);
            s_overallBitPosition.Write(this, writer);
            s_timeoutStatusChannelName.Write(this, writer);
            s_hasExplicitTimeout.Write(this, writer);
            s_bitPositionInTimeoutChannel.Write(this, writer);

        }

        /// <summary>
        /// CAN identifier of this packet.
        /// </summary>
        /// <remarks>
        /// Related MI indicator: pkchbase
        /// </remarks>
        /// <exception cref="DordaVio.Toolset.NotEditableException">
        /// The value cannot be set as the parent measurement is open for running or is already configured.
        /// </exception>
        public int Id
        {
            get { return s_id.GetValue(this); }
            set
            {
                if (!IsEditable)
                    throw new NotEditableException();
                s_id.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when <see cref="Id"/> has changed.
        /// </summary>
        public event EventHandler IdChanged;

        /// <summary>
        /// Called when <see cref="Id"/> has changed.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        private void OnIdChanged(EventArgs e)
        {
            if (IdChanged != null)
                IdChanged(this, e);

            // CAN packet IDs have changed so make sure all package content IDs are up to date
            if (m_canStream != null)
                m_canStream.UpdateMessagesRequirement();
        }

        /// <summary>
        /// Type of CAN packet.
        /// </summary>
        /// <remarks>
        /// Related MI indicator: pkchbase.uFormat
        /// </remarks>
        /// <exception cref="DordaVio.Toolset.NotEditableException">
        /// The value cannot be set as the parent measurement is open for running or is already configured.
        /// </exception>
        public CanPacketType PacketType
        {
            get { return s_packetType.GetValue(this); }
            set
            {
                if (!IsEditable)
                    throw new NotEditableException();
                s_packetType.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when <see cref="PacketType"/> has changed.
        /// </summary>
        public event EventHandler PacketTypeChanged;

        /// <summary>
        /// Called when <see cref="PacketType"/> has changed.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        private void OnPacketTypeChanged(EventArgs e)
        {
            if (PacketTypeChanged != null)
                PacketTypeChanged(this, e);
            
            // Revalidate since different CAN packet ID ranges depending on packet type
            s_id.Revalidate(this);
        }

        /// <summary>
        /// Numbering scheme for counting bitlocks in CAN packets in the user interface.
        /// </summary>
        /// <remarks>
        /// Related MI indicator: bitnumbering
        /// </remarks>
        /// <exception cref="DordaVio.Toolset.NotEditableException">
        /// The value cannot be set as the parent measurement is open for running or is already configured.
        /// </exception>
        public CanBitNumbering BitNumbering
        {
            get { return s_bitNumbering.GetValue(this); }
            set
            {
                if (!IsEditable)
                    throw new NotEditableException();
                s_bitNumbering.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when <see cref="BitNumbering"/> has changed.
        /// </summary>
        public event EventHandler BitNumberingChanged;

        /// <summary>
        /// Called when <see cref="BitNumbering"/> has changed.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        private void OnBitNumberingChanged(EventArgs e)
        {
            if (BitNumberingChanged != null)
                BitNumberingChanged(this, e);

            // Update effective positions since they are now calculated differently.
            if(HasBeenInitialized)
            {
                // Start positions depend on numbering when the packet is big-endian. Contents are
                // then revalidated so that their errors reflect the new positions.
                UpdateEffectiveStartPositions();

                // Need to revalidate dependent contents so their errors are updated.
                foreach(var packetContent in Contents)
                {
                    Setup.Revalidate(packetContent);
                }
            }
        }

        /// <summary>
        /// CAN packet timeout.  The maximum time to wait between CAN packets before considering the packet content
        /// to be invalid.  If timeout is zero, no validity checking takes place and the timeout has no effect.
        /// </summary>
        /// <remarks>
        /// <para>Related MI indicators: CANBUS.RxP.TOValue, T1.RX. and T2.RX.</para>
        /// </remarks>
        /// <exception cref="DordaVio.Toolset.NotEditableException">
        /// The value cannot be set as the parent measurement is open for running or is already configured.
        /// </exception>
        public TimeSpan Timeout
        {
            get { return s_timeout.GetValue(this); }
            set
            {
                if (!IsEditable)
                    throw new NotEditableException();
                // Timeout can only be user editable on non current tool alias devices.
                if (m_canStream != null && !m_canStream.IsCanPacketTimeoutAvailable)
                    throw new NotEditableException();

                // All three changes are grouped under one undo token, so a single undo reverts the
                // timeout and the explicit flag together.
                using (GetUndoToken(StreamsResources.SetTimeoutUndoToken))
                {
                    s_timeout.SetValue(this, value);

                    // so that we can differentiate between timeouts explicitely set by the user and ones that have 
                    // been set via loading of legacy files or importing of ACD files.
                    HasExplicitTimeout = true;

                    UpdateTimeoutProperties();
                }
            }
        }

        /// <summary>
        /// Occurs when <see cref="Timeout"/> has changed.
        /// </summary>
        public event EventHandler TimeoutChanged;

        /// <summary>
        /// Called when <see cref="Timeout"/> has changed.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        private void OnTimeoutChanged(EventArgs e)
        {
            if (TimeoutChanged != null)
                TimeoutChanged(this, e);
        }

        /// <summary>
        ///  Indicates if the timeout of this packet has been explicitly set by the user.
        /// </summary>
        public bool HasExplicitTimeout
        {
            get { return s_hasExplicitTimeout.GetValue(this); }
            set
            {
                if (!IsEditable)
                    throw new NotEditableException();
                s_hasExplicitTimeout.SetValue(this, value);
            }
        }

        /// <summary>
        /// The bit position of the CAN packet overall, within the whole 64 bits of a CAN packet
        /// </summary>
        public int OverallBitPosition
        {
            get { return s_overallBitPosition.GetValue(this); }
        }

        /// <summary>
        ///  Occurs when <see cref="OverallBitPosition"/> has changed.
        /// </summary>
        public event EventHandler OverallBitPositionChanged;

        /// <summary>
        /// Called when <see cref="OverallBitPosition"/> has changed.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        private void OnTimeoutBitPositionChanged(EventArgs e)
        {
            if (OverallBitPositionChanged != null)
                OverallBitPositionChanged(this, e);
        }

        /// <summary>
        /// The bit position of the CAN packet timeout status within a status channel.
        /// This is only relevant when there are more than 8 packets sending timeouts via status channels.
        /// Each status channel holds 8 statuses (one byte), so packets are positioned accordingly.
        /// </summary>
        public int BitPositionInTimeoutChannel
        {
            get { return s_bitPositionInTimeoutChannel.GetValue(this); }
        }

        /// <summary>
        /// Occurs when <see cref="BitPositionInTimeoutChannel"/> has changed.
        /// </summary>
        public event EventHandler BitPositionInTimeoutChannelChanged;

        /// <summary>
        /// Called when <see cref="BitPositionInTimeoutChannel"/> has changed.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        private void OnBitPositionInTimeoutChannelChanged(EventArgs e)
        {
            if (BitPositionInTimeoutChannelChanged != null)
                BitPositionInTimeoutChannelChanged(this, e);
        }

        /// <summary>
        /// Get the key of the status channel associated with this CAN packet's timeout
        /// </summary>
        public ChannelKey TimeoutStatusChannel
        {
            get
            {
                ChannelKey channelKey = null;

                var channel = s_timeoutStatusChannel.GetValue(this);
                // With no status channel assigned, the key is null.
                if (channel != null)
                {
                    channelKey = (ChannelKey)channel.Key;
                }

                return channelKey;
            }
        }

        /// <summary>
        /// Get name of the status channel associated with this CAN packet's timeout
        /// </summary>
        public string TimeoutStatusChannelName
        {
            get { return s_timeoutStatusChannelName.GetValue(this); }
            set
            {
                if (!IsEditable)
                    throw new NotEditableException();

                using (GetUndoToken(StreamsResources.SetTimeoutStatusChannelNameToken))
                {
                    s_timeoutStatusChannelName.SetValue(this, value);
                }
            }
        }

        /// <summary>
        /// Occurs when <see cref="TimeoutStatusChannelName"/> has changed.
        /// </summary>
        public event EventHandler TimeoutStatusChannelNameChanged;

        /// <summary>
        /// Called when <see cref="TimeoutStatusChannelName"/> has changed.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        private void OnTimeoutStatusChannelNameChanged(EventArgs e)
        {
            if (TimeoutStatusChannelNameChanged != null)
                TimeoutStatusChannelNameChanged(this, e);

            // A name change may rename, create or drop the status channel.
            UpdateTimeoutProperties();
        }

        protected override void OnEndiannessChanged(EventArgs e)
        {
            base.OnEndiannessChanged(e);
            
            if (HasBeenInitialized)
            {
                // Need to update effective start positions caused by endianness changed
                UpdateEffectiveStartPositions();
            }
        }
        
        /// <summary>
        /// Maximum possible CAN packet length.
        /// </summary>
        public override int MaximumPacketLength
        {
            get { return s_maxCanPacketLength; }
        }

        /// <summary>
        /// Gets the position where a packet users lowest bit.
        /// </summary>
        internal override int EffectiveStart
        {
            get
            {
                var effectiveStart = 0;

                if (Endianness == Endianness.Big)
                {
                    // Round the length up to whole bytes, so 12 bits count as 2 bytes. With 2
                    // bytes, (8 - 2) * 8 = 48, so a big-endian packet's bits start at bit 48 of
                    // the 64-bit frame. This assumes Length never exceeds MaximumPacketLength
                    // (64); a longer length would make the start negative.
                    var usedBits = (Length + 7) / 8;
                    effectiveStart = ((8 - usedBits) * 8);
                }
                
                return effectiveStart;
            }
        }

        /// <summary>
        /// Gets the position where a packet users highest bit.
        /// </summary>
        internal override int EffectiveEnd
        {
            get
            {
                if (Endianness != Endianness.Big)
                    return Length - 1;

                // A big-endian packet is right-aligned in the 64-bit frame, so its highest used
                // bit is always the frame's last bit. A little-endian packet ends at Length - 1.
                return MaximumPacketLength - 1;
            }
        }

        /// <summary>
        /// called when the rate changed.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnRateChanged(EventArgs e)
        {
            base.OnRateChanged(e);

            // NOTE: This happens, because the way CAN packets are imported and 
            // deserialized in the multi mode, rate gets updated after 
            // timeout.
            UpdateTimeoutProperties();
        }

        #region Timeout Logic

        /// <summary>
        /// Sets the default timeout.
        /// <remarks>
        /// This method needs to be called by <see cref="CanStream"/> object
        /// after it calculated the effective rate. It's public since it's 
        /// actually being used in the context of another assmbly
        /// </remarks>
        /// </summary>
        /// <param name="timeout">Timeout value.</param>
        /// <param name="updateTimeoutProperties">Whether to update the timeout status channel properties.</param>
        public void SetDefaultTimeout(TimeSpan timeout, bool updateTimeoutProperties)
        {
            // Unlike the Timeout setter, this skips the editability checks and leaves
            // HasExplicitTimeout unset. A default timeout can therefore be told apart from one the
            // user chose.
            s_timeout.SetValue(this, timeout);

            if (updateTimeoutProperties)
                UpdateTimeoutProperties();
        }

        /// <summary>
        /// Updates Timeout StatusChannel properties for all packets.
        /// </summary>
        private void UpdateTimeoutProperties()
        {
            // The status channel sync is skipped during undo or redo, and skipped before the
            // packet is initialized or attached to a CanStream. The checks for Setup and
            // m_canStream also keep the code below from dereferencing null.
            if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo && m_canStream != null)
            {
                var streamsNode = m_canStream.Parent as StreamsNode;

                if (streamsNode != null)
                {
                    var channel = s_timeoutStatusChannel.GetValue(this);

                    // If timeout is changed to unset and status channels exist need to update status channels 
                    // Or
                    // If statuschannel name is unset and statuschannels exist need to update status channels
                    if ((Timeout > TimeSpan.Zero && !string.IsNullOrEmpty(TimeoutStatusChannelName)))
                    {
                        /* Update the name only if it differs from the current name */
                        if ((null != channel) &&
                            !TimeoutStatusChannelName.Equals(channel.Name, StringComparison.Ordinal))
                        {
                            // When a channel already exists, it is renamed in place rather than
                            // rebuilt. The requirement key is then re-pointed to the channel's
                            // key, which may have changed with the name.
                            channel.RenameInternal(TimeoutStatusChannelName);

                            // Request for the current status channel to be updated, 
                            // in case the key change causes a re-order via sorting.
                            s_timeoutStatusChannelRequirement.GetValue(this).Key =
                                (ChannelKey)channel.Key;
                        }
                        else
                            streamsNode.UpdateCanTimeoutChannels();
                    }
                    else if (channel != null)
                    {
                        streamsNode.UpdateCanTimeoutChannels();
                    }
                }
            }
        }

        /// <summary>
        /// Updates the CAN timeout status channel. This method has to be called,
        /// each time a packet is removed from the CAN stream or added to it, because
        /// it is part of the logic determaning the CAN timeout status channel.
        /// <remarks>
        /// This method needs to be called by <see cref="CanStream"/> object.
        /// It's public since it's actually being used in the context of another
        /// assmbly.
        /// </remarks>
        /// </summary>
        /// <param name="channel">The new CAN timeout status channel.</param>
        public void UpdateTimeoutStatusChannel(Channel channel)
        {
            // The channel and its requirement key are kept in step. A null channel clears the key.
            s_timeoutStatusChannel.SetValue(this, channel);

            s_timeoutStatusChannelRequirement.GetValue(this).Key =
                (channel != null) ? (ChannelKey)channel.Key : null;
        }

        #endregion

        /// <summary>
        /// Called when the usage has changed.
        /// </summary>
        protected override void OnUsageChanged(EventArgs e)
        {
            base.OnUsageChanged(e);
            if (HasBeenInitialized)
            {
                // The owning stream is re-read whenever usage changes after initialization, so
                // m_canStream follows reparenting.
                m_canStream = Parent as CanStream;
            }
        }

        /// <summary>
        /// Called when <see cref="Packet"/> has been initialized.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // The stream reference is not available before initialization. Until then, callbacks
            // that depend on m_canStream do nothing.
            m_canStream = Parent as CanStream;
        }

        protected override MultiplexedRegionContent FindIntersectingOrNeighboringRegion(int contentStart, int contentLength)
        {
            return CanPacketCalculator.FindIntersectingOrNeighboringRegion(this,contentStart, contentLength);
        }

        internal override void UpdateRegionBounds(MultiplexedRegionContent region)
        {
            CanPacketCalculator.UpdateRegionBounds(this, region);
        }

        internal override int DetermineEffectiveStartPosition(int startPosition)
        {
            var effectiveStart = startPosition;

            if (Endianness == Endianness.Big)
            {
                if (BitNumbering == CanBitNumbering.OSEK)
                {
                    var limit = (Length / 8);
                    var bitStep = startPosition % 8;
                    var bitBaseOffset = startPosition / 8;

                    // Remap a big-endian OSEK start position by mirroring its byte index within
                    // the packet and keeping the bit within the byte. For Length 32 (limit 4),
                    // start 10 has bit 2 in byte 1 and becomes 2 + (3 - 1) * 8 = 18, then gets
                    // EffectiveStart added. Length is assumed to be a multiple of 8, which
                    // ValidatePacketLength reports as an error otherwise.
                    effectiveStart = (bitStep + ((limit - 1) - bitBaseOffset) * 8);
                }

                // This offset applies to every big-endian position, including ones that were not
                // remapped under OSEK, so big-endian positions always land in the top bytes of the
                // 64-bit frame.
                effectiveStart += EffectiveStart;
            }

            return effectiveStart;
        }

        /// <summary>
        /// Called when the packet contents have changed.
        /// </summary>
        protected override void OnPacketContentsChanged()
        {
            base.OnPacketContentsChanged();

            // bit position could have changed cause of change in contents
            if (m_canStream != null)
                m_canStream.UpdateMessagesRequirement();
        }
        #endregion

        #region IDataErrorInfo

        protected override void OnValidate()
        {
            // Id errors are cleared before base validation runs, so errors from an earlier run do
            // not pile up.
            ClearErrorsForProperty(s_id);

            base.OnValidate();

            var errors = s_idValidation.Validate(this, Id);
            if (errors.Any())
                AddErrorsForProperty(s_id, errors);
        }

        #endregion

        #region Validation

        protected override IEnumerable<ValidationResult> ValidateContents()
        {
            // This packet type reports no content-level validation errors.
            return Enumerable.Empty<ValidationResult>();
        }

        protected override IEnumerable<ValidationResult> ValidatePacketLength()
        {
            IEnumerable<ValidationResult> result = null;

            // Length is only checked while the packet is editable. Otherwise, no results are
            // returned.
            if (IsEditable)
            {
                // CAN data is whole bytes, and the big-endian position math assumes byte-aligned
                // lengths.
                if (Length % 8 != 0)
                {
                    result = new[]
                    {
                        new ValidationResult(this, 
                            StreamsResources.PacketLengthMustBeAMultipleOf8, 
                            ValidationSeverity.Error)
                    };
                }
            }

            // The result is never null. An empty sequence means there are no errors.
            return result ?? Enumerable.Empty<ValidationResult>();
        }
        #endregion
    }
}
