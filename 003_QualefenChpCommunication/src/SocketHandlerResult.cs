namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// Outcome of a socket handler operation
    /// </summary>
    public enum SocketHandlerResult
    {
        /// <summary>
        /// The operation failed
        /// </summary>
        Failed,

        /// <summary>
        /// The operation failed and should not be retried
        /// </summary>
        TerminallyFailed,

        /// <summary>
        /// The operation succeeded
        /// </summary>
        Succeeded,
    }
}
