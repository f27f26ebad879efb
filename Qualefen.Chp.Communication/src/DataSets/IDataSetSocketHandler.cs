using Qualefen.Chp.Communication.DataSets.Messages;
using DordaVio.Sockets;
using System;
using System.Net;

namespace Qualefen.Chp.Communication.DataSets
{
    /// <summary>
    /// The data set channel interface used to describe methods for a server which accepts connections
    /// </summary>
    public interface IDataSetSocketHandler : ISocketNotifications, IDisposable
    {
        /// <summary>
        /// Notification that the socket has connected to the device
        /// </summary>
        event EventHandler SocketConnected;

        /// <summary>
        /// Notification that the socket failed to connect to the device
        /// </summary>
        event EventHandler SocketConnectFailed;

        /// <summary>
        /// Notification that the socket has disconnected to the device
        /// </summary>
        event EventHandler SocketDisconnected;

        /// <summary>
        /// Notification that the socket has received a messages from the device
        /// </summary>
        event EventHandler<DataSetMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Notification that the socket has sent bytes to the device
        /// </summary>
        event EventHandler<DataSetBytesSentEventArgs> DataSetBytesSent;

        /// <summary>
        /// The remote endpoint for the connection
        /// </summary>
        IPEndPoint EndPoint { get; }

        /// <summary>
        /// Starts the main socket to connect to data set service
        /// </summary>
        /// <param name="remoteEndpoint">Target IP end point</param>
        void Start(IPEndPoint remoteEndpoint);

        /// <summary>
        /// Starts incoming connection
        /// </summary>
        /// <param name="socket"></param>
        void Start(ListeningSocket socket);

        /// <summary>
        /// Used to post a data set message to the socket, then packaged and send.
        /// </summary>
        /// <param name="message">The message to be sent to thedata set service on the device</param>
        void SendMessage(DataSetMessage message);
    }
}
