using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Dbc;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Provides methods for creating CAN streams from DBC structures.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class CanStreamDbcConverter
    {
        /// <summary>
        /// Create a new <see cref="CanStream"/> instance that contains DBC-based messages.
        /// </summary>
        /// <param name="dbc">The DBC associated with the stream.</param>
        /// <param name="name">The name of the stream.</param>
        /// <param name="description">The description of the stream.</param>
        /// <param name="settings">The conversion settings.</param>
        /// <returns>A <see cref="CanStream"/> instance.</returns>
        public static CanStream FromDbc(DbcFile dbc, string name, string description, CanStreamDbcConverterSettings settings)
        {
            // Validation runs before the stream is built, so a bad argument leaves no partly
            // filled stream behind. An empty name is rejected the same way as a null one.
            if (dbc == null) { throw new ArgumentNullException("dbc"); }
            if (string.IsNullOrEmpty(name)) { throw new ArgumentNullException("name"); }
            if (settings == null) { throw new ArgumentNullException("settings"); }

            var stream = new CanStream(settings.Direction);
            stream.Name = name;
            stream.Description = description;
            stream.BaudRate = dbc.BaudRate;
            // Every converted stream gets a fixed one second timeout; the DBC supplies no timeout
            // value here.
            stream.Timeout = TimeSpan.FromSeconds(1);

            // Packets are added only after the stream's header fields are set, so each packet
            // joins a stream that already has its direction and baud rate.
            AddPackets(dbc, stream, settings);

            return stream;
        }

        /// <summary>
        /// Add CAN message packets to the stream based on the messages in the given DBC file.
        /// </summary>
        /// <param name="dbc">The DBC file.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="settings">The conversion settings.</param>
        private static void AddPackets(DbcFile dbc, CanStream stream, CanStreamDbcConverterSettings settings)
        {
            // Disabled messages are skipped entirely, and so is any message whose signals are all
            // disabled, so no empty packets are produced.
            foreach (var message in dbc.Messages.Values.Where(m => m.IsEnabled))
            {
                var enabledSignals = message.Signals.Values.Where(s => s.IsEnabled).ToList();
                if (enabledSignals.Any())
                {
                    var packet = stream.Packets.Add(message.FullName);
                    packet.Id = (int)message.CanId;
                    packet.PacketType = message.IsExtended ? CanPacketType.Extended : CanPacketType.Standard;
                    // The DBC length is in bytes while the packet length is in bits; an 8-byte
                    // message gives a length of 64.
                    packet.Length = 8 * (int)message.LengthBytes;
                    packet.Comment = message.Comment;
                    // Signal start bits are given in OSEK numbering (a big-endian signal starts at its
                    // least significant bit, derived from the DBC's most significant one), so the
                    // packet must use OSEK bit numbering to read them the same way.
                    packet.BitNumbering = CanBitNumbering.OSEK;
                    // The whole packet takes the byte order of the first enabled signal; any other
                    // signal with a different byte order is still laid out under this one.
                    packet.Endianness = enabledSignals.First().ByteOrder == ByteOrder.BigEndian ? Toolset.Endianness.Big : Toolset.Endianness.Little;
                    packet.Rate = message.DerivedRate;

                    AddChannels(message, enabledSignals, packet, settings);
                }
            }
        }

        /// <summary>
        /// Add the channels and sub-packets for each signal to the packet.
        /// </summary>
        /// <param name="message">The CAN message.</param>
        /// <param name="enabledSignals">The signals that are enabled.</param>
        /// <param name="packet">The packet.</param>
        /// <param name="settings">The conversion settings.</param>
        private static void AddChannels(Message message, IEnumerable<Signal> enabledSignals, CanPacket packet, CanStreamDbcConverterSettings settings)
        {
            // This is a lazy query that is evaluated again by Count and FirstOrDefault; it stays
            // correct because enabledSignals is a list that does not change here.
            var muxS = enabledSignals.Where(signal => signal.MuxType == MuxType.MultiplexerSwitch);
            // A packet can hold only one multiplex identifier, so a message with two switches is
            // rejected rather than converted.
            if (muxS.Count() > 1)
            {
                throw new NotSupportedException(string.Format("More than one multiplexer switch found within message \"{0}\"", message.FullName));
            }

            MultiplexIdentifierContent switchContent = null;
            var muxSwitch = muxS.FirstOrDefault();
            if (muxSwitch != null)
            {
                // A switch with no multiplexed signals is dropped, because an identifier that
                // selects nothing is useless; its bits are not mapped at all.
                if (enabledSignals.Any(signal => signal.MuxType == MuxType.Multiplexed))
                {
                    switchContent = (MultiplexIdentifierContent)packet.Contents.Add(GetSignalName(muxSwitch, settings), PacketContentType.MultiplexIdentifier);
                    CopyPacketContentProperties(muxSwitch, switchContent);
                }
            }

            MultiplexedRegionContent mainDataRegion = null;
            // Starts at -1 so that, when no multiplexed signal is seen, NumberOfStates ends at 0.
            var highestMuxIndex = -1;

            // Sorting by start bit makes each run of adjacent multiplexed signals form one region;
            // a standard signal or the switch between them begins a new region.
            foreach (var signal in enabledSignals.OrderBy(s => s.StartBit))
            {
                switch (signal.MuxType)
                {
                    case MuxType.Normal:
                        // The first non-mux'd signal indicates the start of a new region since
                        // non-mux'd signals cannot be contiguous with mux'd signals.
                        mainDataRegion = null;
                        AddChannel(settings, signal, packet.Contents);
                        break;
                    case MuxType.MultiplexerSwitch:
                        // The multiplexer switch itself also ends the current multiplexed region
                        mainDataRegion = null;
                        break;
                    case MuxType.Multiplexed:
                        if (mainDataRegion == null)
                        {
                            mainDataRegion = (MultiplexedRegionContent)packet.Contents.Add(GetSignalName(signal, settings), PacketContentType.MultiplexedRegion);
                            mainDataRegion.Start = (int)signal.StartBit;
                            mainDataRegion.Length = (int)signal.LengthBits;
                        }
                        else
                        {
                            // Adjust the Start and Stop regions to contain all mux'd signals in this region
                            switch (packet.Endianness)
                            {
                                case Toolset.Endianness.Big:
                                    // Big-endian is much simpler than Little-endian one-dimensional calculations
                                    mainDataRegion.Length = Math.Max(mainDataRegion.Length, (int)(signal.StartBit + signal.LengthBits - mainDataRegion.Start));
                                    break;
                                case Toolset.Endianness.Little:
                                    // Need to normalize the bit indexes to an ordering that makes them increase monotonically
                                    // for 'Follows' endianness.
                                    var signalStart = BitCalculator.OsekToFollowsEndianness(signal.StartBit, ByteOrder.LittleEndian);
                                    // The stop bits are inclusive, hence the minus one. A 4-bit
                                    // signal starting at 10 ends at 13.
                                    var signalStop = signalStart + signal.LengthBits - 1;
                                    var mux0Start = BitCalculator.OsekToFollowsEndianness((uint)mainDataRegion.Start, ByteOrder.LittleEndian);
                                    var mux0Stop = mux0Start + (uint)mainDataRegion.Length - 1;

                                    var min = Math.Min(signalStart, mux0Start);
                                    var max = Math.Max(signalStop, mux0Stop);

                                    // The union is computed in Follows order and then converted
                                    // back, because the region's Start is stored in OSEK
                                    // numbering.
                                    mainDataRegion.Start = (int)BitCalculator.FollowsEndiannessToOsek(min, ByteOrder.LittleEndian);
                                    mainDataRegion.Length = (int)(max - min) + 1;
                                    break;
                                default:
                                    throw new UnexpectedEnumValueException("packet.Endianness", (int)packet.Endianness, typeof(Toolset.Endianness));
                            }
                        }

                        // Signals that share a mux index go into the same sequence, so each index
                        // maps to exactly one sequence inside the region.
                        var muxSequence = mainDataRegion.Sequences.FirstOrDefault(seq => seq.Identifiers.Any(id => id.Value == signal.MuxIndex));
                        if (muxSequence == null)
                        {
                            muxSequence = mainDataRegion.Sequences.Add();
                            var id = muxSequence.Identifiers.Add();
                            id.Value = signal.MuxIndex;
                            // This tracks the largest index seen across all regions, not just the
                            // current one, because the switch is shared by the whole packet.
                            highestMuxIndex = Math.Max(highestMuxIndex, signal.MuxIndex);
                        }

                        AddChannel(settings, signal, muxSequence.Contents);
                        // Adding the channel computed the region's bounds before its start and
                        // length were copied, so they are computed again now.
                        packet.UpdateRegionBounds(mainDataRegion);
                        break;
                    default:
                        throw new UnexpectedEnumValueException("signal.MuxType", (int)signal.MuxType, typeof(MuxType));
                }
            }

            if (switchContent != null)
            {
                // States count from zero up to the largest index, so indices 0, 2 and 5 give 6
                // states even though some are unused.
                switchContent.NumberOfStates = highestMuxIndex + 1;
            }
        }

        /// <summary>
        /// Add a single channel to the given packet content collection.
        /// </summary>
        /// <param name="settings">The conversion settings.</param>
        /// <param name="signal">The DBC signal.</param>
        /// <param name="contents">The packet contents collection.</param>
        private static void AddChannel(CanStreamDbcConverterSettings settings, Signal signal, PacketContentCollection contents)
        {
            // Only unscaled signals with value descriptions become bit fields; a scaled signal
            // stays a numeric channel even when its values have names.
            if (signal.ValueDescriptions.Any() && signal.Gain == 1.0 && signal.Offset == 0.0)
            {
                if (settings.Direction == IOStreamDirection.Decode)
                {
                    var content = (DecodeBitFieldChannelContent)contents.Add(GetSignalName(signal, settings), PacketContentType.BitFieldChannel);
                    CopyPacketContentProperties(signal, content);
                    var bitField = content.BitFields.Add(GetSignalName(signal, settings));
                    // When the length is 32 bits or more the mask is left at its default, because
                    // shifting a uint by 32 wraps to a shift of 0 and would give a mask of 0 after
                    // the decrement.
                    if (signal.LengthBits < 32)
                    {
                        // For an 8-bit signal, 1 << 8 = 256, and the decrement turns it into the
                        // 0xFF mask.
                        var bitmask = 1U << (int)signal.LengthBits;
                        --bitmask;
                        bitField.Bitmask = bitmask;
                    }

                    var index = 0;
                    foreach (var descEntry in signal.ValueDescriptions)
                    {
                        // Keys are cast to uint, so a negative key wraps to a large value; for
                        // example, -1 becomes 0xFFFFFFFF.
                        var value = (uint)descEntry.Key;
                        bitField.Entries.Add(descEntry.Value, value, ColorExtensions.StandardColors[index]);
                        ++index;
                        // Colors cycle, so when there are more entries than standard colors the
                        // same color is used again.
                        index %= ColorExtensions.StandardColors.Count;
                    }

                    if (signal.StartValue.HasValue)
                    {
                        // The start value is truncated to an unsigned integer, with no rounding.
                        content.Default = (uint)signal.StartValue.Value;
                    }
                }
                else
                {
                    var content = (EncodeBitFieldChannelContent)contents.Add(GetSignalName(signal, settings), PacketContentType.BitFieldChannel);
                    CopyPacketContentProperties(signal, content);
                }
            }
            else
            {
                if (settings.Direction == IOStreamDirection.Decode)
                {
                    var content = (DecodeChannelContent)contents.Add(GetSignalName(signal, settings), PacketContentType.Channel);
                    CopyPacketContentProperties(signal, content);
                    CopyChannelContentProperties(signal, content);
                    if (signal.Quantity == Quantity.None)
                    {
                        // A free-text unit is kept only when there is no known quantity; otherwise
                        // the unit comes from Quantity and Unit.
                        content.UserUnit = signal.UnitString;
                    }

                    // This reads the values just copied into content, so it must run after
                    // CopyChannelContentProperties.
                    if ((content.Gain != 1.0) || (content.Offset != 0.0) || (content.Unit != Unit.None))
                    {
                        // DBC-based signals that are scaled or have a unit are considered floating point channels.
                        content.ScaledDataType = DataType.F32;
                    }
                    else
                    {
                        // DBC-based signals that are unscaled and unitless are simple unsigned/signed integer channels.
                        content.ScaledDataType = content.DataType;
                    }

                    if (signal.StartValue.HasValue)
                    {
                        // The start value is rounded to the nearest whole raw value; Math.Round
                        // rounds midpoints to even, so 2.5 becomes 2.
                        content.Default = Math.Round(signal.StartValue.Value);
                    }
                }
                else
                {
                    var content = (EncodeChannelContent)contents.Add(GetSignalName(signal, settings), PacketContentType.Channel);
                    CopyPacketContentProperties(signal, content);
                    CopyChannelContentProperties(signal, content);
                }
            }
        }

        /// <summary>
        /// Copies DBC Signal properties into the StreamMap PacketContent properties.
        /// </summary>
        /// <param name="signal">The DBC signal.</param>
        /// <param name="packetContent">The packet content.</param>
        private static void CopyPacketContentProperties(Signal signal, PacketContent packetContent)
        {
            packetContent.Start = signal.StartBitFollowingEndianness;
            packetContent.Length = (int)signal.LengthBits;
            packetContent.Comment = signal.Comment;
        }

        /// <summary>
        /// Copies DBC Signal properties into the StreamMap ChannelContent properties.
        /// </summary>
        /// <param name="signal">The DBC signal.</param>
        /// <param name="channelContent">The channel content.</param>
        private static void CopyChannelContentProperties(Signal signal, ChannelContent channelContent)
        {
            channelContent.Quantity = signal.Quantity;
            channelContent.Unit = signal.Unit;
            // The storage type is the smallest type that fits the bit length. For example, 9 to 16
            // bits map to a 16-bit type, and anything over 16 bits maps to a 32-bit type.
            switch (signal.ValueType)
            {
                case Dbc.ValueType.Unsigned:
                    if (signal.LengthBits <= 8)
                    {
                        channelContent.DataType = Toolset.DataType.U8;
                    }
                    else if (signal.LengthBits <= 16)
                    {
                        channelContent.DataType = Toolset.DataType.U16;
                    }
                    else
                    {
                        channelContent.DataType = Toolset.DataType.U32;
                    }

                    break;
                case Dbc.ValueType.Signed:
                    if (signal.LengthBits <= 8)
                    {
                        channelContent.DataType = Toolset.DataType.S8;
                    }
                    else if (signal.LengthBits <= 16)
                    {
                        channelContent.DataType = Toolset.DataType.S16;
                    }
                    else
                    {
                        channelContent.DataType = Toolset.DataType.S32;
                    }

                    break;
                default:
                    throw new UnexpectedEnumValueException("signal.ValueType", (int)signal.ValueType, typeof(Dbc.ValueType));
            }

            channelContent.Gain = signal.Gain;
            channelContent.Offset = signal.Offset;
        }

        /// <summary>
        /// Retrieves the name that should be used for the given signal.
        /// </summary>
        /// <param name="signal">The signal to get the name for.</param>
        /// <param name="settings">The conversion settings.</param>
        /// <returns>The name.</returns>
        private static string GetSignalName(Signal signal, CanStreamDbcConverterSettings settings)
        {
            // With full names on, signals that share a short name in different messages keep
            // distinct names.
            return settings.UseFullSignalNames ? signal.FullName : signal.Name;
        }
    }
}
