using System;
using DordaVio.Toolset.Setups.Leds.Conditions;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// Represents an interface for a LED condition.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface ILedCondition
    {
        /// <summary>
        /// Gets the <see cref="ConditionInfo" />.
        /// </summary>
        ConditionInfo Condition { get; }

        /// <summary>
        /// Occurs when <see cref="Condition" /> has been changed.
        /// </summary>
        event EventHandler ConditionChanged;

        /// <summary>
        /// Occurs when <see cref="Condition" /> is about to change.
        /// </summary>
        event EventHandler ConditionChanging;

        /// <summary>
        /// Gets or sets the condition type.
        /// </summary>
        ConditionType ConditionType { get; set; }

        /// <summary>
        /// Occurs when <see cref="ConditionType" /> is changed.
        /// </summary>
        event EventHandler ConditionTypeChanged;
    }


    /// <summary>
    /// Represents an interface for a LED condition.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal interface ILedConditionInfo
    {
        /// <summary>
        /// Gets the condition channel.
        /// </summary>
        LedConditionChannel ConditionChannel { get; }
    }
}
