namespace DordaVio.Dbc
{
    /// <summary>
    /// Type of bit numbering
    /// </summary>
    public enum BitNumbering
    {
        /// <summary>
        /// Bit numbering follows endianness
        /// </summary>
        FollowsEndianness,
        /// <summary>
        /// OSEK bit numbering style
        /// </summary>
        OSEK
    }
}
