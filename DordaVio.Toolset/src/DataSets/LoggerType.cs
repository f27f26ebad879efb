using System.ComponentModel;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// Enumerates the possible logger types of a device
    /// </summary>
    public enum LoggerType
    {
        /// <summary>
        /// Logger running at standard speed.
        /// </summary>
        [Description("Standard speed")]
        StandardSpeed,

        /// <summary>
        /// Logger running at high speed.
        /// </summary>
        [Description("High speed")]
        HighSpeed
    }
}
