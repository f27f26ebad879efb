using System;
using DordaVio.Calibration;

namespace DordaVio.Toolset.Setups
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public static class ComparisonOperandExtensions
   {
      /// <summary>
      /// Converts a <see cref="ComparisonOperand"/> to a <see cref="MathOperator"/>.
      /// </summary>
      /// <param name="comparison">The <see cref="ComparisonOperand"/> to convert.</param>
      /// <returns>The corresponding <see cref="MathOperator"/> value.</returns>
      public static MathOperator ToMathOperator(this ComparisonOperand comparison)
      {
         // Every defined operand maps to an operator; an unknown value throws rather than
         // guessing.
         switch (comparison)
         {
            case ComparisonOperand.Equal:
               return MathOperator.Equal;
            case ComparisonOperand.GreaterThan:
               return MathOperator.GreaterThan;
            case ComparisonOperand.GreaterThanOrEqual:
               return MathOperator.GreaterThanOrEqual;
            case ComparisonOperand.LessThan:
               return MathOperator.LessThan;
            case ComparisonOperand.LessThanOrEqual:
               return MathOperator.LessThanOrEqual;
            case ComparisonOperand.NotEqual:
               return MathOperator.NotEqual;
            // A boolean test is expressed as a numeric comparison: IsTrue becomes "not equal",
            // IsFalse becomes "equal". The value compared against is set by the caller.
            case ComparisonOperand.IsTrue:
               return MathOperator.NotEqual;
            case ComparisonOperand.IsFalse:
               return MathOperator.Equal;
            default:
               throw new UnexpectedEnumValueException("comparison", (int)comparison, typeof(ComparisonOperand));
         }
      }

      /// <summary>
      /// Determines whether a <see cref="ComparisonOperand"/> is a boolean comparison.
      /// </summary>
      /// <param name="comparison">The <see cref="ComparisonOperand"/> to check.</param>
      /// <returns>True for <see cref="ComparisonOperand.IsTrue"/> and <see cref="ComparisonOperand.IsFalse"/>, false otherwise.</returns>
      public static bool IsBooleanComparison(this ComparisonOperand comparison)
      {
         // Only IsTrue and IsFalse count as boolean; the six relational operands return false, and
         // any other value throws.
         switch (comparison)
         {
            case ComparisonOperand.LessThan:
            case ComparisonOperand.LessThanOrEqual:
            case ComparisonOperand.Equal:
            case ComparisonOperand.NotEqual:
            case ComparisonOperand.GreaterThanOrEqual:
            case ComparisonOperand.GreaterThan:
               return false;
            case ComparisonOperand.IsTrue:
            case ComparisonOperand.IsFalse:
               return true;
            default:
               throw new UnexpectedEnumValueException("comparison", (int)comparison, typeof(ComparisonOperand));
         }
      }

      /// <summary>
      /// Inverts a <see cref="ComparisonOperand"/>, e.g. <see cref="ComparisonOperand.LessThan"/> becomes <see cref="ComparisonOperand.GreaterThanOrEqual"/>.
      /// </summary>
      /// <param name="comparison">The <see cref="ComparisonOperand"/> to invert.</param>
      /// <returns>The inverted <see cref="ComparisonOperand"/>.</returns>
      public static ComparisonOperand Invert(this ComparisonOperand comparison)
      {
         // Each operand maps to its logical negation, not its mirror image: LessThan becomes
         // GreaterThanOrEqual, not GreaterThan. Applying Invert twice gives back the original
         // operand.
         switch (comparison)
         {
            case ComparisonOperand.Equal:
               return ComparisonOperand.NotEqual;
            case ComparisonOperand.NotEqual:
               return ComparisonOperand.Equal;
            case ComparisonOperand.LessThan:
               return ComparisonOperand.GreaterThanOrEqual;
            case ComparisonOperand.LessThanOrEqual:
               return ComparisonOperand.GreaterThan;
            case ComparisonOperand.GreaterThan:
               return ComparisonOperand.LessThanOrEqual;
            case ComparisonOperand.GreaterThanOrEqual:
               return ComparisonOperand.LessThan;
            case ComparisonOperand.IsTrue:
               return ComparisonOperand.IsFalse;
            case ComparisonOperand.IsFalse:
               return ComparisonOperand.IsTrue;
            default:
               throw new UnexpectedEnumValueException("comparison", (int)comparison, typeof(ComparisonOperand));
         }
      }
   }
}
