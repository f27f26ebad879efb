namespace DordaVio.Dbc
{
    /// <summary>
    /// Byte order of a signal
    /// </summary>
    public enum ByteOrder
    {
        /// <summary>
        /// Little endian
        /// </summary>
        LittleEndian,
        /// <summary>
        /// Big endian
        /// </summary>
        BigEndian
    }
}
