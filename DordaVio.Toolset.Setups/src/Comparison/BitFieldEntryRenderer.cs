/*
 * Copies the name, raw value and color of one bit field entry; it is the leaf under
 * BitFieldRenderer. Value and Color keep their native types rather than being turned into strings.
 */
using System;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Channels;
using Color = System.Windows.Media.Color;

namespace DordaVio.Toolset.Setups.Comparison
{
    using BitFieldEntry = DordaVio.Toolset.Setups.Channels.BitFieldEntry;
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public sealed class BitFieldEntryRenderer : SetupElementRenderer
   {
      #region Construction

      internal BitFieldEntryRenderer(BitFieldEntry entry)
         : base(entry)
      {
         Populate(entry);
      }

      #endregion

      #region Properties

      /// <summary>
      /// The value of the bitfield entry.
      /// </summary>
      public uint Value 
      { 
         get; 
         private set; 
      }

      /// <summary>
      /// The color of the bitfield entry.
      /// </summary>
      public Color Color
      {
         get; 
         private set;
      }

      #endregion

      #region Methods

      private void Populate(BitFieldEntry entry)
      {
         // Identity and display name both come from the entry name, so entries with the same name
         // give renderers with equal identifiers.
         Identifier = entry.Name;
         Name = entry.Name;
         // The value keeps its uint type, unlike the string properties of most renderers.
         Value = entry.Value;
         Color = entry.Color;
      }

      #endregion
   }
}
