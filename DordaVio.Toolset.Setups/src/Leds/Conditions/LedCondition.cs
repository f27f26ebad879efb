using System;

namespace DordaVio.Toolset.Setups.Leds.Conditions {
    /// <summary>
    /// Specifies the Channel Host Protocol comparsion operands.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [EnumResourceManagerForLabels(typeof(ConditionsResources))]
    public enum ChpComparisonOperand {
        /// <summary>
        /// Compares two Channel Host Protocol messages by a <c>Less Than</c> operand.
        /// </summary>
        LessThan,
        /// <summary>
        /// Compares two Channel Host Protocol messages by a <c>Less Than Or Equal</c> operand.
        /// </summary>
        LessThanOrEqual,
        /// <summary>
        /// Compares two Channel Host Protocol messages by an <c>Equal</c> operand.
        /// </summary>
        Equal,
        /// <summary>
        /// Compares two Channel Host Protocol messages by a <c>Not Equal</c> operand.
        /// </summary>
        NotEqual,
        /// <summary>
        /// Compares two Channel Host Protocol messages by a <c>Greater Than Or Equal</c> operand.
        /// </summary>
        GreaterThanOrEqual,
        /// <summary>
        /// Compares two Channel Host Protocol messages by a <c>Greater Than</c> operand.
        /// </summary>
        GreaterThan,
        /// <summary>
        /// Check if the Channel Host Protocol messages represents a logic <c>True</c> operand.
        /// </summary>
        IsTrue,
        /// <summary>
        /// Check if the Channel Host Protocol messages represents a logic <c>False</c> operand.
        /// </summary>
        IsFalse
    }

    /// <summary>
    /// Specifies the conditionnal test of an LED condition.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [EnumResourceManagerForLabels(typeof(ConditionsResources))]
    public enum ConditionTest {
        /// <summary>
        /// Check if the object is equal to a certain value.
        /// </summary>
        Equals,
        /// <summary>
        /// Check if the object is not equal to a certain value.
        /// </summary>
        NotEquals
    }

    /// <summary>
    /// Specifies the type of an LED condition.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public enum ConditionType {
        /// <summary>
        /// Check System Status.
        /// </summary>
        SystemStatus,
        /// <summary>
        /// Check Channel.
        /// </summary>
        Channel,
        /// <summary>
        /// Check a Bit Field.
        /// </summary>
        BitField,
        /// <summary>
        /// Check an Alarm.
        /// </summary>
        Alarm
    }
}
