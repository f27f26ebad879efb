/*
 * Base renderer for packets. Its constructor runs Populate before any subclass constructor body,
 * so the name, rate, comment and all content children exist before a subclass sets PacketId and
 * DataInfo. Each packet content is matched by type to its own renderer and added as a child in
 * content order. Encode-side analog voltage, digital level and push-button contents, and any
 * unlisted content type, throw NotSupportedException and abort the whole renderer.
 */
using System;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.Setups.Streams;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public abstract class PacketRenderer : SetupElementRenderer
   {
      #region Construction

      protected PacketRenderer(IPacket packet)
         : base(packet)
      {
         // Runs before the derived constructor body, so subclasses must not expect to influence
         // the child list.
         Populate(packet);
      }

      #endregion

      #region Properties

      /// <summary>
      /// The rate of the packet.
      /// </summary>
      public string Rate
      {
         get;
         private set;
      }

      /// <summary>
      /// The comment associated with the packet.
      /// </summary>
      public string Comment
      {
         get;
         private set;
      }

      /// <summary>
      /// The Id of the packet.
      /// </summary>
      public string PacketId
      {
         // Left null here; set by subclasses, such as CanPacketRenderer, after this constructor
         // returns.
         get;
         protected set;
      }

      ///<summary>
      /// The type of the packet, its data length, bit numbering endianness.
      ///</summary>
      public string DataInfo
      {
         get;
         protected set;
      }

      #endregion

      #region Methods

      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
      private void Populate(IPacket packet)
      {
         Name = packet.Name;
         Rate = ComparisonFormatter.FormatRate(packet.Rate);
         Comment = packet.Comment;

         // Children keep the order of packet.Contents. The checks run top to bottom and the first
         // matching type wins.
         foreach (PacketContent c in packet.Contents)
         {
            if (c is DecodeChannelContent)
            {
               Children.Add(new DecodeChannelContentRenderer((DecodeChannelContent)c));
            }
            else if (c is EncodeChannelContent)
            {
               Children.Add(new EncodeChannelContentRenderer((EncodeChannelContent)c));
            }
            else if (c is DecodeBitFieldChannelContent)
            {
               Children.Add(new DecodeBitFieldChannelContentRenderer((DecodeBitFieldChannelContent)c));
            }
            else if (c is EncodeBitFieldChannelContent)
            {
               Children.Add(new EncodeBitFieldChannelContentRenderer((EncodeBitFieldChannelContent)c));
            }
            else if (c is DecodeAnalogVoltageInputContent)
            {
               Children.Add(new DecodeAnalogVoltageInputContentRenderer((DecodeAnalogVoltageInputContent)c));
            }
            else if (c is EncodeAnalogVoltageInputContent)
            {
               // Throws even though the decode counterpart is supported, so one such content stops
               // rendering of the whole packet.
               throw new NotSupportedException();
            }
            else if (c is DecodeDigitalLevelInputContent)
            {
               Children.Add(new DecodeDigitalLevelInputContentRenderer((DecodeDigitalLevelInputContent)c));
            }
            else if (c is EncodeDigitalLevelInputContent)
            {
               throw new NotSupportedException();
            }
            else if (c is DecodePushButtonGroupContent)
            {
               Children.Add(new DecodePushButtonGroupContentRenderer((DecodePushButtonGroupContent)c));
            }
            else if (c is EncodePushButtonGroupContent)
            {
               throw new NotSupportedException();
            }
            else if (c is MultiplexIdentifierContent)
            {
               Children.Add(new MultiplexIdentifierContentRenderer((MultiplexIdentifierContent)c));
            }
            else if (c is MultiplexedRegionContent)
            {
               Children.Add(new MultiplexedRegionContentRenderer((MultiplexedRegionContent)c));
            }
            else
            {
               // Any content type not listed above throws as well.
               throw new NotSupportedException();
            }
         }
      }

      #endregion
   }
}
