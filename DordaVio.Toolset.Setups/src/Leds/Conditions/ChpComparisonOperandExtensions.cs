/*
 * Translates each ChpComparisonOperand into other terms. ToMathOperator gives the MathOperator
 * used to evaluate the comparison, and IsBooleanComparison tells whether the operand tests a
 * signal's truth rather than comparing it with a number. Both switches list the same eight
 * operands and throw UnexpectedEnumValueException for any other value, such as an out-of-range
 * integer cast to the enum.
 */
using System;
using DordaVio;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Leds.Conditions;

namespace DordaVio.Toolset.Setups.Leds.Conditions
{
    /// <summary>
    /// Operands for comparing channel properties to a value.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class ChpComparisonOperandExtensions
    {
        /// <summary>
        /// Converts this comparison operand into an equivalent <see cref="MathOperator"/>
        /// value.
        /// </summary>
        /// <param name="comparison"></param>
        public static MathOperator ToMathOperator(this ChpComparisonOperand comparison)
        {
            switch (comparison)
            {
                case ChpComparisonOperand.Equal:
                    return MathOperator.Equal;
                case ChpComparisonOperand.GreaterThan:
                    return MathOperator.GreaterThan;
                case ChpComparisonOperand.GreaterThanOrEqual:
                    return MathOperator.GreaterThanOrEqual;
                case ChpComparisonOperand.LessThan:
                    return MathOperator.LessThan;
                case ChpComparisonOperand.LessThanOrEqual:
                    return MathOperator.LessThanOrEqual;
                case ChpComparisonOperand.NotEqual:
                    return MathOperator.NotEqual;
                // IsTrue and IsFalse have no MathOperator of their own, so they reuse NotEqual and
                // Equal; the value the signal is compared against is chosen by the caller, not
                // here.
                case ChpComparisonOperand.IsTrue:
                    return MathOperator.NotEqual;
                case ChpComparisonOperand.IsFalse:
                    return MathOperator.Equal;
                // Any value outside the listed eight, for example (ChpComparisonOperand)99, throws
                // instead of falling back to an operator, so a new enum member must be added to
                // this switch and the one below.
                default:
                    throw new UnexpectedEnumValueException("comparison", (int)comparison, typeof(ChpComparisonOperand));

            }
        }

        /// <summary>
        /// Returns true if the comparison operand is the boolean true or false, 
        /// returns false if only a number
        /// </summary>
        /// <param name="comparison"></param>
        /// <returns></returns>
        public static bool IsBooleanComparison(this ChpComparisonOperand comparison)
        {
            // Only IsTrue and IsFalse count as boolean; the six relational operands return false.
            // ChannelConditionInfo.UpdateValueIsEnabled disables the compare value for the same
            // two operands.
            switch (comparison)
            {
                case ChpComparisonOperand.LessThan:
                case ChpComparisonOperand.LessThanOrEqual:
                case ChpComparisonOperand.Equal:
                case ChpComparisonOperand.NotEqual:
                case ChpComparisonOperand.GreaterThanOrEqual:
                case ChpComparisonOperand.GreaterThan:
                    return false;
                case ChpComparisonOperand.IsTrue:
                case ChpComparisonOperand.IsFalse:
                    return true;
                default:
                    throw new UnexpectedEnumValueException("comparison", (int)comparison, typeof(ChpComparisonOperand));
            }
        }
    }

}
