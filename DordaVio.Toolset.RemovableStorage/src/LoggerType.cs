namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Defines the logger type.
    /// </summary>
    public enum LoggerType
    {
        /// <summary>
        /// Defines a standard/simple logger type.
        /// </summary>
        Standard,

        /// <summary>
        /// Defines a Scrutineering logger type.
        /// </summary>
        Scrutineering
    }
}
