#region Using Directives

using DordaVio;

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Carries the device identity mappings; each entry on the wire is type, serial number, ID and
    /// last update ticks, in that order, after an Int32 count.
    /// </summary>
    internal sealed class PublishDeviceIdMappingMessage : TelemetryMessage
    {
        internal PublishDeviceIdMappingMessage(IEnumerable<DevicePropertiesMapping> mappings)
            : base(TelemetryMessageType.PublishDeviceIdMappings)
        {
            if (mappings == null) throw new ArgumentNullException(nameof(mappings));

            Mappings = mappings;
        }

        /// <summary>
        /// Used for decoding; Mappings stays null until DecodePayload runs, so encoding an instance
        /// built here throws.
        /// </summary>
        internal PublishDeviceIdMappingMessage()
            : base(TelemetryMessageType.PublishDeviceIdMappings)
        {
        }

        public IEnumerable<DevicePropertiesMapping> Mappings { get; private set; }

        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            // Count() enumerates Mappings once here and the loop enumerates it again, so the
            // sequence must yield the same items both times or the count will not match the
            // entries.
            int count = Mappings.Count();
            writer.Write(count);
            foreach (var m in Mappings)
            {
                writer.WriteNullTerminatedUtf16String(m.DeviceType);
                writer.Write(m.SerialNumber);
                // Serialize the device ID and the update time in UTC ticks
                writer.WriteNullTerminatedUtf16String(m.DeviceId);
                // DateTimes are stored as Int64, 0 UTC ticks may mean that we don't have a valid time, or have not been yet updated
                writer.Write(m.LastUpdateTime.Ticks);
            }
        }

        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            // The length check only covers the count itself; the strings and ticks after it are
            // not checked against length.
            if (length < sizeof(int)) throw new ArgumentOutOfRangeException(nameof(length));

            int count = reader.Read<int>();
            var list = new List<DevicePropertiesMapping>();
            // A zero or negative count yields an empty list.
            for (int i = 0; i < count; i++)
            {
                var newMapping = new DevicePropertiesMapping();
                newMapping.DeviceType = reader.ReadNullTerminatedUtf16String();
                newMapping.SerialNumber = reader.Read<int>();
                newMapping.DeviceId = reader.ReadNullTerminatedUtf16String();
                // DateTimes are stored as Int64, 0 UTC ticks may mean that we don't have a valid time, or have not been yet updated
                newMapping.LastUpdateTime = new DateTime(reader.Read<Int64>());

                list.Add(newMapping);
            }
            Mappings = list;
            return true;
        }
    }
}
