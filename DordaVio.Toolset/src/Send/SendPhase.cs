namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Represents the rule within the entire send operation that a <see cref="ISendTask"/> should run.
    /// </summary>
    public enum SendPhase
    {
        /// <summary>
        /// The task should be run before downloding anything to the device.
        /// </summary>
        PreSend,

        /// <summary>
        /// The task should run while sending updates to the device.
        /// </summary>
        Send,

        /// <summary>
        /// The task should run after sending updates to the device.
        /// </summary>
        PostSend
    }
}
