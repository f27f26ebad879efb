/*
 * Adds CAN-specific text to a packet that PacketRenderer has already populated. By the time
 * Populate here runs, the name, rate, comment and content children already exist. This step sets
 * the identity, the data layout description and an optional timeout.
 */
using System;
using System.Globalization;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Streams;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public sealed class CanPacketRenderer : PacketRenderer
   {
      #region Construction

      internal CanPacketRenderer(ICanPacket packet)
         : base(packet)
      {
         Populate(packet);
      }

      #endregion

      #region Properties

		///<summary>
		/// The timeout of the packet.
		///</summary>
      public string Timeout
      {
         get;
         private set;
      }

      #endregion

      #region Methods

      private void Populate(ICanPacket packet)
      {
         // Invariant culture keeps the id number the same whatever the UI culture. The same string
         // serves as both Identifier and PacketId.
         string packetId = string.Format(CultureInfo.InvariantCulture, ComparisonResources.CanPacketIDFormat, packet.Id, EnumLabelConverter.Format(packet.PacketType));
         Identifier = packetId;
         PacketId = packetId;

         string endianness = EnumLabelConverter.Format(packet.Endianness);
         string numbering = EnumLabelConverter.Format(packet.BitNumbering);
         // Arguments go to the format in the order length, bit numbering, endianness.
         DataInfo = string.Format(CultureInfo.InvariantCulture, ComparisonResources.CanPacketDataInfoFormat, packet.Length, numbering, endianness);

         // Without an explicit timeout, Timeout stays null.
         if (packet.HasExplicitTimeout)
         {
            // Timeout seconds and the status channel name are formatted with the current culture.
            Timeout = String.Format(CultureInfo.CurrentCulture, ComparisonResources.TimeoutChannelFormat, packet.Timeout.TotalSeconds, packet.TimeoutStatusChannelName);
         }
      }

      #endregion
   }
}
