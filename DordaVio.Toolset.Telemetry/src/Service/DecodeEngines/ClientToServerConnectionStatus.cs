namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Enumerates the states of a client to server connection.
    /// </summary>
    public enum ClientToServerConnectionStatus
    {
        /// <summary>
        /// Disabled is the first member, so it is the default value of an unassigned field.
        /// </summary>
        Disabled,
        Connecting,
        Connected,
        Disconnecting,
        Disconnected,
        /// <summary>
        /// Unlike UnableToContactServer, these two states mean the server was reached but the
        /// protocol or its version did not match.
        /// </summary>
        ProtocolMismatch,
        ProtocolVersionMismatch,
        UnableToContactServer,
        Error
    }
}
