namespace DordaVio.Dbc
{
    /// <summary>
    /// Type of custom attribute
    /// </summary>
    public enum AttributeType
    {
        /// <summary>
        /// Integer type
        /// </summary>
        Integer,
        /// <summary>
        /// Hexadecimal type
        /// </summary>
        Hex,
        /// <summary>
        /// Enum type
        /// </summary>
        Enum,
        /// <summary>
        /// Float type
        /// </summary>
        Float,
        /// <summary>
        /// String type
        /// </summary>
        String
    }
}
