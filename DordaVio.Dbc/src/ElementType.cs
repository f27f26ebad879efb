namespace DordaVio.Dbc
{
    /// <summary>
    /// Type of element within a DBC file
    /// </summary>
    public enum ElementType
    {
        /// <summary>
        /// All element types
        /// </summary>
        All,
        /// <summary>
        /// DBC node
        /// </summary>
        Node,
        /// <summary>
        /// DBC message
        /// </summary>
        Message,
        /// <summary>
        /// DBC signal
        /// </summary>
        Signal,
        /// <summary>
        /// DBC environment variable
        /// </summary>
        EnvironmentVariable
    }
}
