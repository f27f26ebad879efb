/*
 * Common root of the setup element renderers. It rejects a null element and copies the element's
 * lock flag and Uri before any subclass Populate runs.
 */
using System;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public abstract class SetupElementRenderer : Renderer
   {
      #region Construction

      protected SetupElementRenderer(ISetupElement element)
      {
         if (element == null)
            throw new ArgumentNullException("element");

         // StreamRenderer overwrites this flag with its own protection check.
         IsLocked = element.LockedByParent;
         Uri = element.Uri;
      }

      #endregion

   }
}
