using System.Collections;

namespace DordaVio.CalTool.EthernetCodeLoader.CodePackage
{
   /// <summary>
   /// Sorts by title in natural order, descending. Any pair that is not two CodePackageData
   /// instances compares as equal.
   /// </summary>
   internal class CodePackageDataComparer : IComparer
   {
      /// <summary>Compares two objects and returns a value indicating whether one is less than, equal to, or greater than the other.</summary>
      /// <param name="x">The first object to compare.</param>
      /// <param name="y">The second object to compare.</param>
      public int Compare(object x, object y)
      {
         int result = 0;

         CodePackageData left = x as CodePackageData;
         CodePackageData right = y as CodePackageData;
         if (left != null && right != null)
         {
            result = NaturalStringComparer.Instance.Compare(left.Title, right.Title);
         }

         if (result != 0)
         {
            // Negated so that higher titles sort first.
            result *= -1;
         }

         return result;
      }
   }
}
