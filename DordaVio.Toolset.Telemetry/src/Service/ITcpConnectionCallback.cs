#region Using Directives


#endregion

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Defines methods for socket events.
    /// </summary>
    public interface ITcpConnectionCallback
    {
        /// <summary>
        /// Called when the socket establishes a connection.
        /// </summary>
        void OnSocketConnected();

        /// <summary>
        /// Called when the socket fails to establish a connection.
        /// </summary>
        void OnSocketConnectFailed();

        /// <summary>
        /// Called when the socket is disconnected.
        /// </summary>
        void OnSocketDisconnected();

        /// <summary>
        /// Called when the socket times out for connection or operation.
        /// </summary>
        void OnSocketTimeout();
    }
}
