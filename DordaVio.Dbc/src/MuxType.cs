namespace DordaVio.Dbc
{
    /// <summary>
    /// Type of multiplexing used by a DBC signal
    /// </summary>
    public enum MuxType
    {
        /// <summary>
        /// Normal signal
        /// </summary>
        Normal,
        /// <summary>
        /// Multiplexer switch
        /// </summary>
        MultiplexerSwitch,
        /// <summary>
        /// Value is multiplexed
        /// </summary>
        Multiplexed
    }
}
