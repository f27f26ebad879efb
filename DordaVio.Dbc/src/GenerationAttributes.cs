namespace DordaVio.Dbc
{
    /// <summary>
    /// Attribute strings for common generation attributes
    /// </summary>
    public static class GenerationAttributes
    {
        /// <summary>
        /// Message cycle time
        /// </summary>
        public const string MessageCycleTime = "GenMsgCycleTime";

        /// <summary>
        /// Message's send type
        /// </summary>
        public const string MessageSendType = "GenMsgSendType";

        /// <summary>
        /// Signal cycle time
        /// </summary>
        public const string SignalCycleTime = "GenSigCycleTime";

        /// <summary>
        /// Signal start value
        /// </summary>
        public const string SignalStartValue = "GenSigStartValue";

        /// <summary>
        /// Signal timeout time
        /// </summary>
        public const string SignalTimeoutTime = "GenSigTimeoutTime";
    }
}
