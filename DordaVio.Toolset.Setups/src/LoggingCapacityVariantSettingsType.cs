namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Describes the a logging capacity.
    /// </summary>
    public enum LoggingCapacityVariantSettingsType
    {
        /// <summary>
        /// Standard logging capacity
        /// </summary>
        Standard,

        /// <summary>
        /// Scrutineering logging capacity
        /// </summary>
        Scrutineering
    }
}
