namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// Enumerates the types of channel
    /// </summary>
    public enum ChannelType
    {
        /// <summary>
        /// A basic, single-valued channel
        /// </summary>
        Basic,

        /// <summary>
        /// A normalized channel
        /// </summary>
        Normalized,

        /// <summary>
        /// A channel that is the result of mathematically combining multiple channels
        /// </summary>
        Math
    }
}
