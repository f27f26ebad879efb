/*
 * Renders one bit field and its entries. Populate copies the name, abbreviation, default color and
 * default text, formats the bitmask through a resource format, then adds one BitFieldEntryRenderer
 * child per entry. The base constructor has already rejected a null bit field and recorded its
 * lock state.
 */
using System;
using System.Globalization;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Channels;
using Color = System.Windows.Media.Color;

namespace DordaVio.Toolset.Setups.Comparison
{
    using BitField = DordaVio.Toolset.Setups.Channels.BitField;
    using BitFieldEntry = DordaVio.Toolset.Setups.Channels.BitFieldEntry;
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public sealed class BitFieldRenderer : SetupElementRenderer
   {
      #region Construction

      internal BitFieldRenderer(BitField bitField)
         : base(bitField)
      {
         Populate(bitField);
      }

      #endregion

      #region Properties

      /// <summary>
      /// The bitmask of the bitfield.
      /// </summary>
      public string Bitmask 
      {
         get; 
         private set;
      }
      
      ///<summary>
      /// The abbreviation of the bitfield.
      ///</summary>
      public string Abbreviation
      {
         get; 
         private set;
      }

      /// <summary>
      /// The default color of the bitfield.
      /// </summary>
      public Color DefaultColor
      {
         get; 
         private set;
      }

      /// <summary>
      /// The default text of the bitfield.
      /// </summary>
      public string DefaultText
      {
         get; 
         private set;
      }
      #endregion

      #region Methods

      private void Populate(BitField bitField)
      {
         Identifier = bitField.Name;
         Name = bitField.Name;

         // The hex layout, including any prefix or digit count, comes entirely from the
         // HexPrefixFormat resource applied to the bitmask value.
         Bitmask = String.Format(CultureInfo.CurrentCulture, ComparisonResources.HexPrefixFormat, bitField.Bitmask);
         Abbreviation = bitField.AbbreviatedName;
         // Kept as a Color value rather than text.
         DefaultColor = bitField.DefaultColor;
         DefaultText = bitField.DefaultText;

         // Children follow the order of bitField.Entries; an empty field gives no children.
         foreach (BitFieldEntry entry in bitField.Entries)
            Children.Add(new BitFieldEntryRenderer(entry));
      }

      #endregion
   }
}
