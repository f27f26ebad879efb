namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// An additional capability for send tasks to act at the termination of a complete send
    /// operation (i.e. beginning a check and/or send on a PDS cycle until finishing or cancelling
    /// the PDS cycle).
    /// </summary>
    public interface ISendTaskCompletion : ISendTask
    {
        /// <summary>
        /// Receives information that the send operation is completed.
        /// </summary>
        /// <param name="sendSucceeded">True if the send operation completed successfully.</param>
        void OnSendCompleted(bool sendSucceeded);
    }
}
