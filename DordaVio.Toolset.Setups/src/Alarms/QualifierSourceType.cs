using System;

namespace DordaVio.Toolset.Setups.Alarms
{
    /// <summary>
    /// Represents the qualifier's source type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [DordaVio.Toolset.EnumResourceManagerForLabels(typeof(AlarmsResources))]
    public enum QualifierSourceType
    {
        /// <summary>
        /// The source is a <see cref="Channels.Channel" />.
        /// </summary>
        Channel,

        /// <summary>
        /// The source is a <see cref="Channels.BitFieldChannel" />.
        /// </summary>
        BitFieldChannel,

        /// <summary>
        /// The source is the system status.
        /// </summary>
        SystemStatus
    }
}
