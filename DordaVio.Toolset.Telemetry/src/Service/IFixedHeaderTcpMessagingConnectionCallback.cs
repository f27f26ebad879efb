#region Using Directives


#endregion

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Defines methods for socket events for fixed headered TCP messaging.
    /// </summary>
    public interface IFixedHeaderTcpMessagingConnectionCallback<TMessage> : ITcpConnectionCallback
    {
        /// <summary>
        /// Serializes the message to bytes.
        /// </summary>
        /// <param name="writer">Where to write the serialized bytes.</param>
        /// <param name="message">The message to serialize.</param>
        void SerializeMessage(ByteWriter writer, TMessage message);

        /// <summary>
        /// Gets the payload size.
        /// </summary>
        /// <param name="reader">The bytes containing the header of the message.</param>
        /// <returns>
        /// The size of the payload.
        /// </returns>
        int GetPayloadSize(ByteReader reader);

        /// <summary>
        /// Deserializes the message from bytes.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>
        /// The deserialized message.
        /// </returns>
        TMessage DeserializeMessage(ByteReader reader);

        /// <summary>
        /// Handles one incoming message after it has been deserialized. This interface also
        /// inherits the ITcpConnectionCallback socket events, so one implementer sees both the
        /// messages and the connection lifecycle.
        /// </summary>
        void ProcessIncomingMessage(TMessage message);

        /// <summary>
        /// Called once the final outgoing message has been sent.
        /// </summary>
        void OnFinalMessageSent();
    }
}
