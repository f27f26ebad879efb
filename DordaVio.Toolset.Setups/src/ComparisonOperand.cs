using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a comparison operand type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [EnumResourceManagerForLabels(typeof(Properties.Resources))]
    public enum ComparisonOperand
    {
        /// <summary>
        /// A value that is less than (&lt;) operand.
        /// </summary>
        LessThan,

        /// <summary>
        /// A value that is less than or equal (&lt;=) operand.
        /// </summary>
        LessThanOrEqual,

        /// <summary>
        /// A value that is equal (==) operand.
        /// </summary>
        Equal,

        /// <summary>
        /// A value that is not equal (!=) operand.
        /// </summary>
        NotEqual,

        /// <summary>
        /// A value that is greater than or equal (&gt;=) operand.
        /// </summary>
        GreaterThanOrEqual,

        /// <summary>
        /// A value that is greater than (&gt;) operand.
        /// </summary>
        GreaterThan,

        /// <summary>
        /// A value that is true.
        /// </summary>
        IsTrue,

        /// <summary>
        /// A value that is false.
        /// </summary>
        IsFalse
    }
}
