namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    using System;
    using System.Globalization;
    using System.Net;
    using DordaVio.Sockets;
    using DordaVio.Toolset.Telemetry.Service.Messages;

    #region TelemetryClientDataConnection

    /// <summary>
    /// <para>Represents a telemetry connection to a telemetry service for transferring binary radio
    /// data streams.</para>
    /// </summary>
    internal sealed class TelemetryClientDataConnection : TelemetryConnection
    {
        #region Fields

        /// <summary>
        /// A data connection serves exactly one radio's stream. Each reconnect uses a new instance.
        /// </summary>
        private readonly IPEndPoint m_server;
        private readonly String m_radioName;
        private readonly Action<Byte[], Int32> m_processData;
        /// <summary>
        /// Null until the service starts the data stream. After disposal it is cleared to null.
        /// </summary>
        private TelemetryDataStreamReceiver m_dataStreamReceiver;

        #endregion

        #region Construction

        /// <summary>
        /// The base gets null for the telemetry service, so this connection takes no part in the
        /// service's radio or property handling.
        /// </summary>
        internal TelemetryClientDataConnection(IPEndPoint server, String radioName, PCPrivateDataSetCache pcPrivateDataSetCache, 
            Action<Byte[], Int32> processData, bool isFirstConnectionAttempt) : 
            base(pcPrivateDataSetCache, String.Format(CultureInfo.InvariantCulture, "TelemetryClientDataConnection({0})", server), null, isFirstConnectionAttempt)
        {
            // Check the arguments.
            if (server == null) throw new ArgumentNullException("server");
            // processData is invoked with each received buffer and its length, possibly on the
            // socket's thread.
            if (String.IsNullOrEmpty(radioName)) throw new ArgumentNullException("radioName");
            if (processData == null) throw new ArgumentNullException("processData");

            // Set the local fields.
            m_server = server;
            m_radioName = radioName;
            m_processData = processData;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// <para>Releases the resources used by this <see cref="TelemetryClientDataConnection" />.</para>
        /// </summary>
        /// <param name="disposing">
        /// <para>If set to <c>true</c> will release both managed and unmanaged resources; otherwise 
        /// will release only unmanaged resources.</para>
        /// </param>
        protected override void Dispose(Boolean disposing)
        {
            // Is the engine being explicitly disposed of?
            if (disposing && m_dataStreamReceiver != null)
            {
                // Dispose of the data stream receiver.
                m_dataStreamReceiver.Dispose();
                m_dataStreamReceiver = null;
            }

            // Invoke the base class' method.
            base.Dispose(disposing);
        }

        #endregion

        #region Internal Methods

        internal void Connect()
        {
            // Make the connection.
            Connect(m_server);
        }

        #endregion

        #region TelemetryConnection Overrides

        /// <summary>
        /// The stream request message depends on the negotiated protocol version: version 1 uses
        /// the legacy request.
        /// </summary>
        protected override void OnConnected()
        {
            // Invoke the base class method.
            base.OnConnected();
            // Is the first protocol version active?
            if (this.ActiveProtocolVersion == 1u)
            {
                // Request a data stream channel for the specified radio.
                this.QueueMessage(new LegacyRequestDataStreamMessage(m_radioName));
            }
            else
            {
                // Request a data stream channel for the specified radio.
                this.QueueMessage(new RequestDataStreamMessage(m_radioName));
            }
        }
        protected override void OnHandleSubscribeTelemetryKeys()
        {
            // Not used by this connection type.
        }
        /// <summary>
        /// Once the stream starts the socket carries raw binary data. Ping handling is turned off
        /// first so that pings do not interfere with the stream. The receiver then takes over the
        /// TCP connection.
        /// </summary>
        protected override void OnHandleStartOfDataStream(TcpConnection connection)
        {
            // Check the arguments.
            if (connection == null) throw new ArgumentNullException("connection");

            // Disable the ping handler.
            this.DisablePingHandling();

            // Create a data stream receiver.
            m_dataStreamReceiver = new TelemetryDataStreamReceiver(connection, m_processData);
        }
        protected override void OnHandleSubscribeDeviceIdMappings()
        {
            // Not used by this connection type.
        }

        #endregion
    }

    #endregion
}
