using System;

namespace DordaVio.Toolset.Setups.Alarms
{
    /// <summary>
    /// Represents the qualifier's operand.
    /// </summary>
    [DordaVio.Toolset.EnumResourceManagerForLabels(typeof(AlarmsResources))]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum QualifierOperand
    {
        /// <summary>
        /// Evaluate condition A is less than (&lt;) condition B.
        /// </summary>
        LessThan,

        /// <summary>
        /// Evaluate condition A is less than or equal (&lt;=) condition B.
        /// </summary>
        LessThanOrEqual,

        /// <summary>
        /// Evaluate condition A is equal (==) condition B.
        /// </summary>
        Equal,

        /// <summary>
        /// Evaluate condition A is not equal (!=) condition B.
        /// </summary>
        NotEqual,

        /// <summary>
        /// Evaluate condition A is greater than or equal (&gt;=) condition B.
        /// </summary>
        GreaterThanOrEqual,

        /// <summary>
        /// Evaluate condition A is greater than (&gt;) condition B.
        /// </summary>
        GreaterThan
    }
}
