namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// Specifies identifiers for common channels.
    /// </summary>
    public enum CommonChannel
    {
        /// <summary>
        /// Lap Distance
        /// </summary>
        LapDistance,
    }
}
