#region Using Directives

using DordaVio;

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Like the device ID mappings message, plus name and comments, with fields added by protocol
    /// version; both ends must use the same version or every field after the first mismatch is read
    /// out of step.
    /// </summary>
    internal sealed class PublishDevicePropertyMappingsMessage : TelemetryMessage
    {
        private readonly uint m_protocolVersion;

        public PublishDevicePropertyMappingsMessage(IEnumerable<DevicePropertiesMapping> mappings, uint protocolVersion)
            : this(protocolVersion)
        {
            if (mappings == null) throw new ArgumentNullException(nameof(mappings));

            Mappings = mappings;
        }

        /// <summary>
        /// The protocol version is fixed at construction and selects the field layout for both
        /// encoding and decoding.
        /// </summary>
        internal PublishDevicePropertyMappingsMessage(uint protocolVersion)
            : base(TelemetryMessageType.PublishDevicePropertyMappings)
        {
            m_protocolVersion = protocolVersion;
        }

        public IEnumerable<DevicePropertiesMapping> Mappings { get; private set; }

        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            // Write number of mapped devices
            int count = Mappings.Count();
            writer.Write(count);
            foreach (var m in Mappings)
            {
                writer.WriteNullTerminatedUtf16String(m.DeviceType);
                writer.Write(m.SerialNumber);
                writer.WriteNullTerminatedUtf16String(m.DeviceId);
                // Null optional strings go out as empty strings, so a null Name, comment, category
                // or user comment decodes as empty, not null.
                writer.WriteNullTerminatedUtf16String(m.Name ?? string.Empty);
                writer.WriteNullTerminatedUtf16String(m.ShortComment ?? string.Empty);
                writer.WriteNullTerminatedUtf16String(m.LongComment ?? string.Empty);
                // DateTimes are stored as Int64, 0 UTC ticks may mean that we don't have a valid time, or have not been yet updated
                writer.Write(m.LastUpdateTime.Ticks);

                // When running protocol version 3 or above, we send the category as well
                if (m_protocolVersion > 2u)
                {
                    writer.WriteNullTerminatedUtf16String(m.DeviceCategory ?? string.Empty);

                    // With protocol 4 we can also send the user comment
                    if (m_protocolVersion > 3u)
                    {
                        writer.WriteNullTerminatedUtf16String(m.UserComment ?? string.Empty);
                    }
                }
            }
        }

        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            // Only the leading count is checked against length.
            if (length < sizeof(int)) throw new ArgumentOutOfRangeException(nameof(length));

            int count = reader.Read<int>();
            var list = new List<DevicePropertiesMapping>();
            for (int i = 0; i < count; i++)
            {
                var newMapping = new DevicePropertiesMapping();
                newMapping.DeviceType = reader.ReadNullTerminatedUtf16String();
                newMapping.SerialNumber = reader.Read<int>();
                newMapping.DeviceId = reader.ReadNullTerminatedUtf16String();
                newMapping.Name = reader.ReadNullTerminatedUtf16String();
                newMapping.ShortComment = reader.ReadNullTerminatedUtf16String();
                newMapping.LongComment = reader.ReadNullTerminatedUtf16String();
                // DateTimes are stored as Int64, 0 UTC ticks may mean that we don't have a valid time, or have not been yet updated
                newMapping.LastUpdateTime = new DateTime(reader.Read<Int64>());

                // When running protocol version 3 or above, we receive the category as well
                if (m_protocolVersion > 2u)
                {
                    newMapping.DeviceCategory = reader.ReadNullTerminatedUtf16String();

                    // With protocol 4 we can also receive the user comment
                    if (m_protocolVersion > 3u)
                    {
                        newMapping.UserComment = reader.ReadNullTerminatedUtf16String();
                    }
                }

                list.Add(newMapping);
            }
            Mappings = list;
            return true;
        }
    }
}
