namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Device discovery message types
    /// </summary>
    public enum DiscoveryRequestMessageType
    {
        /// <summary>
        /// Request type for discovery
        /// </summary>
        Discovery,
        /// <summary>
        /// Request type for connection
        /// </summary>
        Connection,
        /// <summary>
        /// Request type for alternate connection.
        /// </summary>
        AlternateConnection,
    }
}
