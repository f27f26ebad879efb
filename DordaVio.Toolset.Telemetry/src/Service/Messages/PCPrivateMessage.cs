using System;
using System.IO;

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Message from the logger to the PC requesting PCPrivate. Indicates the setup number that the PC should provide.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class RequestPCPrivateMessage : TelemetryMessage
    {
        private const int s_guidSize = 16;

        /// <summary>
        /// Creates a new request for PCPrivate for the given setup.
        /// </summary>
        /// <param name="setupIdentifier">Setup identifier to request.</param>
        internal RequestPCPrivateMessage(Guid setupIdentifier)
            : base(TelemetryMessageType.RequestPCPrivate)
        {
            if (setupIdentifier == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException("setupIdentifier");
            }

            this.SetupIdentifier = setupIdentifier;
        }

        /// <summary>
        /// Default constructor for a PCPrivate request.
        /// </summary>
        internal RequestPCPrivateMessage()
            : base(TelemetryMessageType.RequestPCPrivate)
        {
        }

        /// <summary>
        /// Gets the setup that PCPrivate is being requested for.
        /// </summary>
        public Guid SetupIdentifier { get; private set; }

        /// <summary>
        /// Encode the payload of this message.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteRawBytes(SetupIdentifier.ToByteArray());
        }

        /// <summary>
        /// Decode the payload, populating the appropriate fields.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="length">The length in bytes of the payload.</param>
        /// <returns>
        /// True if all the data could be decoded successfully.
        /// </returns>
        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (length != s_guidSize)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            byte[] raw = new byte[s_guidSize];
            reader.ReadRawBytes(raw);
            this.SetupIdentifier = new Guid(raw);

            return (SetupIdentifier != Guid.Empty);
        }
    }

    /// <summary>
    /// Message to the logger that contains the current PCPrivate for a given setup.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class ProvidePCPrivateMessage : TelemetryMessage
    {
        private const int s_guidSize = 16;

        /// <summary>
        /// Creates a new response to a PCPrivate request, with the given identifer and contents.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <param name="pcPrivate">The setup data.</param>
        internal ProvidePCPrivateMessage(Guid setupIdentifier, Stream pcPrivate)
            : base(TelemetryMessageType.ProvidePCPrivate)
        {
            if (setupIdentifier == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException("setupIdentifier");
            }

            if (pcPrivate == null || pcPrivate.Length == 0)
            {
                throw new ArgumentNullException("pcPrivate");
            }

            this.SetupIdentifier = setupIdentifier;
            this.PCPrivate = pcPrivate;
        }
        
        /// <summary>
        /// Default constructor for a PCPrivate provision message (e.g. when a message is to be decoded).
        /// </summary>
        internal ProvidePCPrivateMessage()
            : base(TelemetryMessageType.ProvidePCPrivate)
        {
        }

        /// <summary>
        /// Gets the identifier for the setup being provided.
        /// </summary>
        public Guid SetupIdentifier { get; private set; }

        /// <summary>
        /// Gets the stream containing the PCPrivate data for the given setup.
        /// </summary>
        public Stream PCPrivate { get; private set; }
        
        /// <summary>
        /// Encode the payload of this message.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteRawBytes(SetupIdentifier.ToByteArray());

            if (PCPrivate != null)
            {
                PCPrivate.Seek(0, SeekOrigin.Begin);
                PCPrivate.CopyTo(writer.Stream);
            }
        }
        
        /// <summary>
        /// Decode the payload, populating the appropriate fields.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="length">The length in bytes of the payload.</param>
        /// <returns>
        /// True if all the data could be decoded successfully.
        /// </returns>
        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (length <= s_guidSize)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            bool success = false;

            byte[] raw = new byte[s_guidSize];
            reader.ReadRawBytes(raw);
            this.SetupIdentifier = new Guid(raw);

            if (SetupIdentifier != Guid.Empty && reader.Stream.Position < length)
            {
                this.PCPrivate = new MemoryStream();
                reader.Stream.CopySectionTo(PCPrivate, length - s_guidSize);
                success = true;
            }

            return success;
        }
    }
}
