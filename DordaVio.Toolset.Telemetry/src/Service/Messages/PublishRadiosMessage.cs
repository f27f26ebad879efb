using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Message that contains a list of available radios.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class PublishRadiosMessage : TelemetryMessage
    {
        private IEnumerable<string> m_radios;

        /// <summary>
        /// Creates a new publish radios message containing the list of supplied radios.
        /// </summary>
        /// <param name="radios">The list of radios.</param>
        internal PublishRadiosMessage(IEnumerable<string> radios)
            : base(TelemetryMessageType.PublishRadios)
        {
            if (radios == null)
            {
                throw new ArgumentNullException("radios");
            }

            m_radios = radios;
        }

        /// <summary>
        /// Default constructor for a publish radios message.
        /// </summary>
        internal PublishRadiosMessage()
            : base(TelemetryMessageType.PublishRadios)
        {
        }

        /// <summary>
        /// Gets the list of radios.
        /// </summary>
        public IEnumerable<string> Radios
        {
            get { return m_radios; }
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

            foreach (string name in m_radios)
            {
                writer.WriteUtf16String(name, Radio.MaximumNameLengthIncludingNull);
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

            if (length % Radio.MaximumNameLengthIncludingNull != 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            int radioCount = length / (2 * Radio.MaximumNameLengthIncludingNull);
            List<string> data = new List<string>(radioCount);

            for (int i = 0; i < radioCount; i++)
            {
                string keyName = reader.ReadUtf16String(Radio.MaximumNameLengthIncludingNull);
                data.Add(keyName);
            }

            m_radios = new ReadOnlyCollection<string>(data);

            return true;
        }
    }
}
