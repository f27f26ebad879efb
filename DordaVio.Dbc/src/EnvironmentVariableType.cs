namespace DordaVio.Dbc
{
    /// <summary>
    /// Type of environment variable
    /// </summary>
    public enum EnvironmentVariableType
    {
        /// <summary>
        /// Integer type
        /// </summary>
        Integer,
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
