namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Setups.Streams;
    using System;
    using System.Globalization;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A class representing a comparison of serial packets.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class SerialPacketRenderer : PacketRenderer
    {
        internal SerialPacketRenderer( ISerialPacket packet )
            : base( packet )
        {
            Populate( packet );
        }

        /// <summary>
        /// Populates the items for comparing serial packets.
        /// </summary>
        /// <param name="packet">
        /// The serial packet to compare.
        /// </param>
        private void Populate( ISerialPacket packet )
        {
            // The packet id is formatted with the invariant culture, so the identifier is the same
            // whatever the user's locale.
            var packetId = packet.Id.ToString( CultureInfo.InvariantCulture );

            // Packets match across setups by id, so two packets with the same id in one stream
            // share a row.
            Identifier = packetId;
            PacketId = packetId;

            // Length and endianness are combined into one text field and are compared as a single
            // string.
            DataInfo = string.Format( CultureInfo.InvariantCulture, ComparisonResources.SerialStreamPacketDataInfoFormat, packet.Length, EnumLabelConverter.Format( packet.Endianness ) );
        }
    }
}
