namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// Enumerates the types of telltale data
    /// </summary>
    public enum TelltaleType
    {
        /// <summary>
        /// The minimum value of the telltale
        /// </summary>
        Minimum,

        /// <summary>
        /// The maximum value of the telltale
        /// </summary>
        Maximum,

        /// <summary>
        /// The mean value of the telltale
        /// </summary>
        Mean,

        /// <summary>
        /// The difference between the first and last sample of the telltale
        /// </summary>
        Difference,

        /// <summary>
        /// The last value of the telltale
        /// </summary>
        End,
    }
}
