namespace DordaVio.Dbc
{
    /// <summary>
    /// Value type of a signal
    /// </summary>
    public enum ValueType
    {
        /// <summary>
        /// Signed integer
        /// </summary>
        Signed,

        /// <summary>
        /// Unsigned integer
        /// </summary>
        Unsigned
    }
}
