using System;
using DordaVio;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Leds.Conditions;

namespace DordaVio.Toolset.Setups.Leds.Conditions
{
    /// <summary>
    /// An operand to use when evaluating the outcome of a condition.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class ConditionTestExtensions
    {
        /// <summary>
        /// Returns the <see cref="MathOperator"/> equivalent of this test.
        /// </summary>
        /// <param name="test"></param>
        /// <returns></returns>
        public static MathOperator ToMathOperator(this ConditionTest test)
        {
            // Only Equals and NotEquals are supported. Any other value throws.
            switch (test)
            {
                case ConditionTest.Equals:
                    return MathOperator.Equal;
                case ConditionTest.NotEquals:
                    return MathOperator.NotEqual;
                default:
                    throw new UnexpectedEnumValueException("test", (int)test, typeof(ConditionTest));
            }
        }
    }
}
