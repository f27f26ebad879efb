using System;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public abstract class EnableableSetupElementRenderer : SetupElementRenderer
   {
      #region Construction

      /// <summary>
      /// The element must implement IIsEnabled; otherwise the cast throws InvalidCastException.
      /// </summary>
      protected EnableableSetupElementRenderer(ISetupElement element)
         : base(element)
      {
         // Captured once at construction, so later changes to the element are not reflected.
         IsEnabled = element.IsEnabled;
      }

      #endregion

      #region Properties

      /// <summary>
      /// Whether this Element is enabled or not.
      /// </summary>
      public bool IsEnabled 
      { 
         get;
         private set;
      }

      #endregion
   }
}
