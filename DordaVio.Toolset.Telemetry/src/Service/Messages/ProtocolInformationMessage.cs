using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    ///   Message containing limited information about protocol that is currently supported.
    /// </summary>
    /// <remarks>
    ///   <para>
    ///     TelemetryClient (server) implementations should inspect each message they receive and check whether
    ///     it is the correct type, and which TelemetryServer protocol versions are supported.
    ///   </para>
    ///   <para>
    ///     If the received message type is <see cref="TelemetryMessageType.ProtocolInformation" />, then it can be
    ///     decoded by the client as such, checked to match the protocol identifier, and checked for matching
    ///     protocol versions.
    ///   </para>
    ///   <para>
    ///     Itshould not be decoded using a DataTalkBasedProtocol implementation, which will be set to a
    ///     specific protocol version of lower bounds greater than zero.
    ///   </para>
    /// </remarks>
    /// <seealso cref="DataTalkBasedProtocol" />
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class ProtocolInformationMessage : TelemetryMessage
    {
        /// <summary>
        /// The size of a guid.
        /// </summary>
        private static readonly int s_sizeOfGuid = Marshal.SizeOf(typeof(Guid));

        /// <summary>
        /// The supported protocol versions.
        /// </summary>
        public static readonly IEnumerable<uint> CurrentlySupportedProtocolVersions = new[] { 1u, 2u, 3u, 4u };

        /// <summary>
        /// The protocol identifier for the Toolset Telemetry version of DataTalk3-like protocol.
        /// </summary>
        public static readonly Guid ToolsetTelemetryProtocolIdentifier =
            new Guid("{7B330EF1-A5A2-451D-AC12-4F42B7810012}");

        /// <summary>
        ///   Initializes a new instance of the <see cref="ProtocolInformationMessage" /> class.
        /// </summary>
        internal ProtocolInformationMessage()
            : base(TelemetryMessageType.ProtocolInformation)
        {
            ProtocolIdentifier = ToolsetTelemetryProtocolIdentifier;
            SupportedProtocolVersions = CurrentlySupportedProtocolVersions;
        }

        /// <summary>
        ///   The protocol identifier for the telemetry protocol implementation.
        /// </summary>
        public Guid ProtocolIdentifier { get; private set; }
        
        /// <summary>
        ///   The protocol versions currently supported.
        /// </summary>
        public IEnumerable<uint> SupportedProtocolVersions { get; private set; }

        /// <summary>
        /// Gets the highest matching protocol version.
        /// </summary>
        public uint? HighestMatchingProtocolVersion
        {
            get
            {
                var version = SupportedProtocolVersions.Max(
                    v => CurrentlySupportedProtocolVersions.Contains(v) ? v : 0);

                uint? result = null;

                if (version != 0)
                {
                    result = version;
                }

                return result;
            }
        }

        /// <summary>
        ///   Encode the payload of this message.
        /// </summary>
        /// <param name="writer"> The writer.</param>
        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            var protocolIdentifierBytes = ProtocolIdentifier.ToByteArray();
            writer.WriteRawBytes(protocolIdentifierBytes);

            foreach (var supportedVersion in CurrentlySupportedProtocolVersions)
            {
                writer.Write(supportedVersion);
            }
        }

        /// <summary>
        ///   Decode the payload, populating the appropriate fields.
        /// </summary>
        /// <param name="reader"> The reader.</param>
        /// <param name="length"> The length in bytes of the payload.</param>
        /// <returns> True if all the data could be decoded successfully.</returns>
        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (length < s_sizeOfGuid + 4)
            {
                throw new ArgumentOutOfRangeException("length", "Insufficient bytes for a ProtocolInformationMessage");
            }

            if ((length - s_sizeOfGuid) % 4 != 0)
            {
                throw new ArgumentOutOfRangeException("length", "Incorrect number of bytes for a ProtocolInformationMessage");
            }

            var protocolIdentifierBytes = new byte[s_sizeOfGuid];
            reader.ReadRawBytes(protocolIdentifierBytes);

            ProtocolIdentifier = new Guid(protocolIdentifierBytes);

            // ReSharper disable once PossibleLossOfFraction
            // we've checked for this above, it's fine.
            var versionCount = (length - s_sizeOfGuid) / 4;

            var protocolVersions = new List<uint>();
            for (int i = 0; i < versionCount; i++)
            {
                protocolVersions.Add(reader.Read<uint>());
            }

            this.SupportedProtocolVersions = protocolVersions;
            
            return true;
        }
    }
}
