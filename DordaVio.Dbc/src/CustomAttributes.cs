namespace DordaVio.Dbc
{
    /// <summary>
    /// Strings of supported custom attributes
    /// </summary>
    public static class CustomAttributes
    {
        /// <summary>
        /// Node's full name
        /// </summary>
        public const string NodeFullName = "NodeFullName";

        /// <summary>
        /// Message's full name
        /// </summary>
        public const string MessageFullName = "MsgFullName";

        /// <summary>
        /// Signals's full name
        /// </summary>
        public const string SignalFullName = "SigFullName";
    }
}
