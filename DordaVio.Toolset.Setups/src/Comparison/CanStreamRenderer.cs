/*
 * Renders a CAN stream. StreamRenderer has already set the name, direction, timeout, description
 * and lock state. This class adds the port and baud-rate text and one CanPacketRenderer child per
 * packet.
 */
using System;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Streams;

namespace DordaVio.Toolset.Setups.Comparison
{
	/// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public sealed class CanStreamRenderer : StreamRenderer
   {
      #region Construction

      internal CanStreamRenderer(CanStream stream)
         : base(stream)
      {
         Populate(stream);
      }

      #endregion


      #region Methods

      private void Populate(CanStream stream)
      {
         // Port and baud rate are combined into one string.
         Port = ComparisonFormatter.FormatPortAndBaudRate(stream.CanPort, stream.BaudRate);

         // Children follow the order of stream.Packets.
         foreach (CanPacket packet in stream.Packets)
         {
            Children.Add(new CanPacketRenderer(packet));
         }
      }

      #endregion

   }
}
