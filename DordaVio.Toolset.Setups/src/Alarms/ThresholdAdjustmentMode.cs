using System;

namespace DordaVio.Toolset.Setups.Alarms
{
    /// <summary>
    /// Represents the threshold adjustment mode.
    /// </summary>
    [DordaVio.Toolset.EnumResourceManagerForLabels(typeof(AlarmsResources))]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum ThresholdAdjustmentMode
    {
        /// <summary>
        /// A fixed value offset will be used as the threshold.
        /// </summary>
        Offset,

        /// <summary>
        /// A calculation percentage of the <see cref="Alarm.AlarmedChannel" /> value will be used as the
        /// threshold.
        /// </summary>
        Percentage
    }
}
