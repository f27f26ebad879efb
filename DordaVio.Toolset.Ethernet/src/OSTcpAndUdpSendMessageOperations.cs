using System;
using System.Net;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using DordaVio;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// Provides a base class for the operation that sends a message that is tryign to detect
    /// the presence of an ECU on an ethernet network
    /// </summary>
    public abstract class OSTcpSendMessageOperation : Qualefen.Chp.Communication.OSTcpSendMessageOperation
    {
        #region Protected Enumerations

        /// <summary>
        /// Defines the result of the send message
        /// </summary>
        protected enum ResponseResult
        {
            /// <summary>
            /// The send message operation failed
            /// </summary>
            Failed,

            /// <summary>
            /// The send message operation was a success
            /// </summary>
            Success,

            /// <summary>
            /// The send message operation would like to be called again
            /// </summary>
            Continue,

            /// <summary>
            /// The response was not yet complete, therefore we need more data
            /// </summary>
            NeedMoreData
        }

        #endregion Protected Enumerations

        #region Protected Constructors

        /// <summary>
        /// Initialises an instance of the <see cref="OSTcpSendMessageOperation"/> class
        /// </summary>
        /// <param name="address">The IP address of the device that will receive the messages</param>
        /// <param name="source">The source of the operation</param>
        /// <param name="remotePort">The remote IP Port</param>
        [Obsolete("The constructor that supplies the endianness should now be used, this version assumes big-endian")]
        protected OSTcpSendMessageOperation(IPAddress address, string source, int remotePort)
            : this(address, source, remotePort, false)
        {
        }

        /// <summary>
        /// Initialises an instance of the <see cref="OSTcpSendMessageOperation"/> class
        /// </summary>
        /// <param name="address">The IP address of the device that will receive the messages</param>
        /// <param name="source">The source of the operation</param>
        /// <param name="remotePort">The remote IP Port</param>
        /// <param name="isLittleEndian">A flag that indicates whether the communication operation is little endian or not</param>
        protected OSTcpSendMessageOperation(IPAddress address, string source, int remotePort, bool isLittleEndian)
            : this(address, source, remotePort, isLittleEndian, -1)
        {
        }

        /// <summary>
        /// Initialises an instance of the <see cref="OSTcpSendMessageOperation"/> class
        /// </summary>
        /// <param name="address">The IP address of the device that will receive the messages</param>
        /// <param name="source">The source of the operation</param>
        /// <param name="remotePort">The remote IP Port</param>
        /// <param name="isLittleEndian">A flag that indicates whether the communication operation is little endian or not</param>
        /// <param name="millisecondsTimeout">The timeout, in milliseconds, this operation should wait for a successful response</param>
        protected OSTcpSendMessageOperation(IPAddress address, string source, int remotePort, bool isLittleEndian, int millisecondsTimeout)
            : base(address, source, remotePort, isLittleEndian, millisecondsTimeout)
        {
        }

        #endregion Protected Constructors

        #region Protected Methods

        /// <summary>
        /// Determines whether a response has been fully received and can be completed
        /// </summary>
        /// <param name="reader">The data from the response</param>
        /// <returns>Returns the overall response result</returns>
        protected abstract ResponseResult OnDecodeResponse(ByteReader reader);

        /// <summary>
        /// Encodes the request message
        /// </summary>
        /// <param name="writer">The data writer to be used to encode the message</param>
        protected abstract void OnEncodeMessage(ByteWriter writer);

        #endregion Protected Methods

        #region Sealed Overrides Methods

        /// <summary>
        /// Determines whether a response has been fully received and can be completed
        /// </summary>
        /// <param name="streamReader">The data from the response</param>
        /// <returns>Returns the overall response result</returns>
        protected sealed override Qualefen.Chp.Communication.OSTcpSendMessageOperation.ResponseResult OnDecodeResponse(ByteStreamReader streamReader)
        {
            // Failed is the fallback. If the derived class returns a value outside the four named
            // members, the switch matches no case and the operation is reported as failed instead
            // of continuing or succeeding.
            Qualefen.Chp.Communication.OSTcpSendMessageOperation.ResponseResult result = Qualefen.Chp.Communication.OSTcpSendMessageOperation.ResponseResult.Failed;
            // The toolset reader wraps the same stream and keeps the endianness the base operation
            // was created with. Bytes the derived class consumes here are consumed from the
            // underlying response stream.
            ByteReader reader = new ByteReader(streamReader.Stream, streamReader.IsLittleEndian);
            // The two enums are mapped by name, one case per member, not cast by numeric value. If
            // either enum gains or reorders members, add a matching case here.
            switch (OnDecodeResponse(reader))
            {
                case ResponseResult.Failed:
                    result = Qualefen.Chp.Communication.OSTcpSendMessageOperation.ResponseResult.Failed;
                    break;

                case ResponseResult.Success:
                    result = Qualefen.Chp.Communication.OSTcpSendMessageOperation.ResponseResult.Success;
                    break;

                case ResponseResult.Continue:
                    result = Qualefen.Chp.Communication.OSTcpSendMessageOperation.ResponseResult.Continue;
                    break;

                // NeedMoreData tells the base operation that the response is incomplete. The
                // decode will be attempted again once more bytes arrive.
                case ResponseResult.NeedMoreData:
                    result = Qualefen.Chp.Communication.OSTcpSendMessageOperation.ResponseResult.NeedMoreData;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Encodes the request message
        /// </summary>
        /// <param name="writer">The data writer to be used to encode the message</param>
        protected sealed override void OnEncodeMessage(ByteStreamWriter writer)
        {
            // The wrapper shares the stream and byte order of the base writer. Everything the
            // derived class writes goes straight into the outgoing request.
            ByteWriter bWriter = new ByteWriter(writer.Stream, writer.IsLittleEndian);
            // Derived classes only see the toolset writer. This override is sealed, so encoding
            // cannot bypass the wrapper.
            OnEncodeMessage(bWriter);
        }

        #endregion Sealed Overrides Methods
    }

    /// <summary>
    /// Provides a base class for the operation that sends a message that is tryign to detect
    /// the presence of an ECU on an ethernet network
    /// </summary>
    public abstract class OSUdpSendMessageOperation : Qualefen.Chp.Communication.OSUdpSendMessageOperation
    {
        #region Protected Constructors

        /// <summary>
        /// Initialises an instance of the <see cref="OSUdpSendMessageOperation"/> class
        /// </summary>
        /// <param name="address">The IP address of the device that will receive the messages</param>
        /// <param name="key">The device key associated with the operation</param>
        /// <param name="source">The source of the operation</param>
        /// <param name="remotePort">The remote IP Port</param>
        protected OSUdpSendMessageOperation(IPAddress address, DeviceKey key, string source, int remotePort)
            : base(address, key.IsLittleEndian, source, remotePort, key.ToString())
        {
        }

        /// <summary>
        /// Initialises an instance of the <see cref="OSUdpSendMessageOperation"/> class
        /// </summary>
        /// <param name="address">The IP address of the device that will receive the messages</param>
        /// <param name="isLittleEndian">A flag indicating whther the communication protocol is little endian or not</param>
        /// <param name="source">The source of the operation</param>
        /// <param name="remotePort">The remote IP Port</param>
        protected OSUdpSendMessageOperation(IPAddress address, bool isLittleEndian, string source, int remotePort)
            : base(address, isLittleEndian, source, remotePort, address.ToString())
        {
        }

        #endregion Protected Constructors

        #region Protected Methods

        /// <summary>
        /// Determines whether a response has been fully received and can be completed
        /// </summary>
        /// <param name="reader">The data from the response</param>
        /// <returns>Returns the overall response result</returns>
        protected virtual ResponseResult OnDecodeResponse(ByteReader reader)
        {
            // The base decode hands over a reader directly, so a null can only come from a derived
            // class or caller that invokes this overload itself.
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // The response starts as Success and is downgraded below. The only outcomes are
            // Success or Failed, never Continue or NeedMoreData, so a UDP reply is judged from a
            // single datagram.
            ResponseResult response = ResponseResult.Success;
            // The as cast turns any deserialized message that is not an acknowledgement into null,
            // and that null is treated as a failure below.
            AcknowledgementMessage ackMessage = UtilityMessageFactory.Deserialize(reader) as AcknowledgementMessage;
            // A reply counts as success only when it is an acknowledgement and its error code is
            // NoError. Any other message type or error code fails the operation.
            if (ackMessage == null || ackMessage.ErrorCode != OSError.NoError)
            {
                response = ResponseResult.Failed;
            }
            return response;
        }

        /// <summary>
        /// Encodes the request message
        /// </summary>
        /// <param name="writer">The data writer to be used to encode the message</param>
        protected override void OnEncodeMessage(ByteStreamWriter writer)
        {
            // This uses the same wrapping as the TCP class, but here the override is not sealed,
            // so a subclass may replace it and write to the stream writer directly.
            ByteWriter bWriter = new ByteWriter(writer.Stream, writer.IsLittleEndian);
            // The call binds to the abstract ByteWriter overload, which each derived class
            // implements to build its request body.
            OnEncodeMessage(bWriter);
        }

        #endregion Protected Methods

        #region Protected Abstract Methods

        /// <summary>
        /// Encodes the request message
        /// </summary>
        /// <param name="writer">The data writer to be used to encode the message</param>
        protected abstract void OnEncodeMessage(ByteWriter writer);

        #endregion Protected Abstract Methods
    }
}
