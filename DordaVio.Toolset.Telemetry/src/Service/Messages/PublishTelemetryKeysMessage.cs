using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Message from the PC that contains a list of all the telemetry keys it supports.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class PublishTelemetryKeysMessage : TelemetryMessage
    {
        private IEnumerable<TelemetryKeyData> m_keys;

        /// <summary>
        /// Creates a new PublishTelemetryKeysMessage with the given keys.
        /// </summary>
        /// <param name="telemetryKeys">List of telemetry keys</param>
        internal PublishTelemetryKeysMessage(IList<TelemetryKeyData> telemetryKeys)
            : base(TelemetryMessageType.PublishTelemetryKeys)
        {
            m_keys = new ReadOnlyCollection<TelemetryKeyData>(telemetryKeys);
        }
        
        /// <summary>
        /// Default constructor for a published telemetry keys message.
        /// </summary>
        internal PublishTelemetryKeysMessage()
            : base(TelemetryMessageType.PublishTelemetryKeys)
        {
        }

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

            foreach (TelemetryKeyData datum in m_keys)
            {
                datum.Encode(writer);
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

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            
            List<TelemetryKeyData> data = new List<TelemetryKeyData>();
            
            TelemetryKeyData key;
            do
            {
                key = TelemetryKeyData.Decode(reader, length);
                if (key != null)
                {
                    data.Add(key);
                }
            }
            while (key != null);

            m_keys = new ReadOnlyCollection<TelemetryKeyData>(data);

            return true;
        }

        /// <summary>
        /// Gets the telemetry keys.
        /// </summary>
        public IEnumerable<TelemetryKeyData> Keys
        {
            get { return m_keys; }
        }
    }
}
