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

        /// <summary>
        /// The operation succeeded: another name for Succeeded.
        /// </summary>
        Success = Succeeded,

        /// <summary>
        /// The operation failed: other names for Failed.
        /// </summary>
        Failure = Failed,
        SocketFailure = Failed,

        /// <summary>
        /// The operation failed and should not be retried: other names for TerminallyFailed.
        /// </summary>
        TerminalFailure = TerminallyFailed,
        Terminated = TerminallyFailed,
        SocketError = TerminallyFailed,
    }
}
