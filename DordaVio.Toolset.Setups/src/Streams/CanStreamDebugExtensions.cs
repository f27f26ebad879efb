using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Exports a CanStream to a human-readable format for debugging.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class CanStreamDebugExtensions
    {
        /// <summary>
        /// Exports this CAN stream to a human-readable text file for debugging.
        /// </summary>
        /// <param name="stream">The CAN stream to export.</param>
        /// <param name="fileName">Name of the file to create.</param>
        /// <exception cref="ArgumentNullException"><paramref name="fileName"/> or <paramref name="stream"/> is <strong>null</strong>.</exception>
        public static void DebugExport(this CanStream stream, string fileName)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }
            if (string.IsNullOrEmpty(fileName)) { throw new ArgumentNullException("fileName"); }

            // The existing file is removed first, and then the whole text is written in a single
            // call.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // Encoding.Default is the system ANSI code page, so names outside that code page may
            // not survive the round trip.
            File.WriteAllText(fileName, stream.DebugText(), Encoding.Default);
        }

        /// <summary>
        /// Exports this CAN stream to a human-readable text for debugging.
        /// </summary>
        /// <param name="stream">The CAN stream to export.</param>
        /// <returns>A text string representing the CAN stream contents.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="stream"/> is <strong>null</strong>.</exception>
        public static string DebugText(this CanStream stream)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }

            var writer = new StringBuilder();

            writer.AppendLine("STREAM:");
            writer.AppendLine("Name:\t" + stream.Name);
            writer.AppendLine("Description:\t" + stream.Description);
            writer.AppendLine("BaudRate:\t" + stream.BaudRate);
            writer.AppendLine("Direction:\t" + stream.Direction);
            writer.AppendLine("Timeout:\t" + stream.Timeout.TotalSeconds);
            writer.AppendLine();
            writer.AppendLine("PACKETS:");
            writer.AppendLine("Name\tId\tLength\tRate\tPacketType\tBitNumbering\tEndianness");
            // Packets are sorted by Id, so the output is stable no matter what order they were
            // added in.
            foreach (var packet in stream.Packets.OrderBy(p => p.Id))
            {
                writer.AppendLine(packet.Name + "\t" + packet.Id + "\t" + packet.Length + "\t" + packet.Rate + "\t" + packet.PacketType + "\t" + packet.BitNumbering + "\t" + packet.Endianness);
            }

            writer.AppendLine();
            foreach (var packet in stream.Packets.OrderBy(p => p.Id))
            {
                writer.AppendLine("PACKET:\t" + packet.Name);
                // Top-level contents get an empty prefix. Nested mux sequences pass "MUX ", and
                // their headers can be told apart by that prefix.
                OutputContents(writer, packet.Contents, string.Empty);
                writer.AppendLine();
            }

            return writer.ToString();
        }

        /// <summary>
        /// Outputs the contents of the given packet content collection to a <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="builder">The builder that receives the contents as text.</param>
        /// <param name="contents">The contents collection to output.</param>
        /// <param name="prefix">A prefix that will be added to the header for each section of the content.</param>
        private static void OutputContents(StringBuilder builder, PacketContentCollection contents, String prefix)
        {
            OutputDecodeChannels(builder, contents, prefix);
            OutputEncodeChannels(builder, contents, prefix);
            OutputDecodeBitFieldChannels(builder, contents, prefix);
            OutputEncodeBitFieldChannels(builder, contents, prefix);
            // Regions recurse back into OutputContents for each sequence, so nested contents are
            // printed in the same section order.
            OutputMuxRegions(builder, contents);
            OutputMuxIdentifiers(builder, contents);
        }

        /// <summary>
        /// Outputs the decode channel contents of the given packet content collection to a <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="builder">The builder that receives the contents as text.</param>
        /// <param name="contents">The contents collection to output.</param>
        /// <param name="prefix">A prefix that will be added to the header for each section of the content.</param>
        private static void OutputDecodeChannels(StringBuilder builder, PacketContentCollection contents, String prefix)
        {
            if (contents.OfType<DecodeChannelContent>().Any())
            {
                builder.AppendLine(prefix + "CHANNEL\tStart\tLength\tQuantity\tUnit\tDataType\tScaledDataType\tGain\tOffset\tDefault\tTimeoutBehavior\tIsProtected");
                foreach (var channel in contents.OfType<DecodeChannelContent>().OrderBy(c => c.Start))
                {
                    // A known quantity shows its unit abbreviation from the units database;
                    // otherwise the free-text user unit is shown.
                    string userUnit = channel.Quantity == Quantity.None ? channel.UserUnit : UnitsDatabase.Instance.UnitAbbr(channel.Quantity, channel.Unit);
                    builder.AppendLine(channel.Name + "\t" + channel.Start + "\t" + channel.Length + "\t" + channel.Quantity + "\t" + userUnit + "\t" + channel.DataType + "\t" + channel.ScaledDataType + "\t" + channel.Gain.ToString("F2", CultureInfo.CurrentCulture) + "\t" + channel.Offset.ToString("F2", CultureInfo.CurrentCulture) + "\t" + channel.Default.ToString("F2", CultureInfo.CurrentCulture) + "\t" + channel.TimeoutBehavior + "\t" + channel.IsProtected);
                }

                builder.AppendLine();
            }
        }

        /// <summary>
        /// Outputs the encode channel contents of the given packet content collection to a <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="writer">The builder that receives the contents as text.</param>
        /// <param name="contents">The contents collection to output.</param>
        /// <param name="prefix">A prefix that will be added to the header for each section of the content.</param>
        private static void OutputEncodeChannels(StringBuilder writer, PacketContentCollection contents, String prefix)
        {
            if (contents.OfType<EncodeChannelContent>().Any())
            {
                writer.AppendLine(prefix + "CHANNEL\tStart\tLength\tQuantity\tDataType\tGain\tOffset");
                foreach (var channel in contents.OfType<EncodeChannelContent>().OrderBy(c => c.Start))
                {
                    // Encode contents are named by their linked Channel rather than by the content
                    // itself, so Channel must be set before this is written.
                    writer.AppendLine(channel.Channel.Name + "\t" + channel.Start + "\t" + channel.Length + "\t" + channel.Quantity + "\t" + channel.DataType + "\t" + channel.Gain.ToString("F2", CultureInfo.CurrentCulture) + "\t" + channel.Offset.ToString("F2", CultureInfo.CurrentCulture));
                }

                writer.AppendLine();
            }
        }

        /// <summary>
        /// Outputs the decode bit-field channel contents of the given packet content collection to a <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="builder">The builder that receives the contents as text.</param>
        /// <param name="contents">The contents collection to output.</param>
        /// <param name="prefix">A prefix that will be added to the header for each section of the content.</param>
        private static void OutputDecodeBitFieldChannels(StringBuilder builder, PacketContentCollection contents, String prefix)
        {
            if (contents.OfType<DecodeBitFieldChannelContent>().Any())
            {
                builder.AppendLine(prefix + "BITFIELD CHANNEL\tStart\tLength\tDefault\tTimeoutBehavior\tIsProtected");
                foreach (var channel in contents.OfType<DecodeBitFieldChannelContent>().OrderBy(c => c.Start))
                {
                    builder.AppendLine(channel.Name + "\t" + channel.Start + "\t" + channel.Length + "\t0x" + channel.Default.ToString("X", CultureInfo.CurrentCulture) + "\t" + channel.TimeoutBehavior + "\t" + channel.IsProtected);
                    // Fields are ordered by mask, and entries by value, so the output is
                    // deterministic.
                    foreach (var field in channel.BitFields.OrderBy(f => f.Bitmask))
                    {
                        builder.AppendLine("\tField:\t" + field.Name + "\tMask:\t0x" + field.Bitmask.ToString("X", CultureInfo.CurrentCulture));
                        foreach (var entry in field.Entries.OrderBy(e => e.Value))
                        {
                            builder.AppendLine("\t\t0x" + entry.Value.ToString("X", CultureInfo.CurrentCulture) + "\t" + entry.Name + "\t(" + entry.Color + ")");
                        }
                    }
                }

                builder.AppendLine();
            }
        }

        /// <summary>
        /// Outputs the encode bit-field channel contents of the given packet content collection to a <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="writer">The builder that receives the contents as text.</param>
        /// <param name="contents">The contents collection to output.</param>
        /// <param name="prefix">A prefix that will be added to the header for each section of the content.</param>
        private static void OutputEncodeBitFieldChannels(StringBuilder writer, PacketContentCollection contents, String prefix)
        {
            if (contents.OfType<EncodeBitFieldChannelContent>().Any())
            {
                writer.AppendLine(prefix + "BITFIELD CHANNEL\tStart\tLength");
                foreach (var channel in contents.OfType<EncodeBitFieldChannelContent>().OrderBy(c => c.Start))
                {
                    writer.AppendLine(channel.Channel.Name + "\t" + channel.Start + "\t" + channel.Length);
                }

                writer.AppendLine();
            }
        }

        /// <summary>
        /// Outputs the multiplex region contents of the given packet content collection to a <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="builder">The builder that receives the contents as text.</param>
        /// <param name="contents">The contents collection to output.</param>
        private static void OutputMuxRegions(StringBuilder builder, PacketContentCollection contents)
        {
            if (contents.OfType<MultiplexedRegionContent>().Any())
            {
                foreach (var region in contents.OfType<MultiplexedRegionContent>().OrderBy(c => c.Start))
                {
                    builder.AppendLine("MUX REGION:\t" + region.Name);
                    builder.AppendLine("Start:\t" + region.Start);
                    builder.AppendLine("Length:\t" + region.Length);
                    foreach (MultiplexSequence seq in region.Sequences)
                    {
                        builder.Append("MUX SEQUENCE:\tIds:\t");
                        foreach (SequenceIdentifier id in seq.Identifiers)
                        {
                            // Each identifier is followed by a tab, including the last one, so the
                            // line ends with a trailing tab.
                            builder.Append(id.Value + "\t");
                        }

                        builder.AppendLine();
                        OutputContents(builder, seq.Contents, "MUX ");
                    }
                }

                builder.AppendLine();
            }
        }

        /// <summary>
        /// Outputs the multiplex identifier contents of the given packet content collection to a <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="builder">The builder that receives the contents as text.</param>
        /// <param name="contents">The contents collection to output.</param>
        private static void OutputMuxIdentifiers(StringBuilder builder, PacketContentCollection contents)
        {
            if (contents.OfType<MultiplexIdentifierContent>().Any())
            {
                // Max is the NumberOfStates value, which is the highest mux index plus one.
                builder.AppendLine("MUX ID Start\tLength\tMax");
                foreach (MultiplexIdentifierContent id in contents.OfType<MultiplexIdentifierContent>().OrderBy(c => c.Start))
                {
                    builder.AppendLine(id.Start + "\t" + id.Length + "\t" + id.NumberOfStates);
                }

                builder.AppendLine();
            }
        }
    }
}
