/*
 * Carries a radio's name and a set of string key/value properties as a telemetry message payload.
 * EncodePayload writes the name into a fixed-size UTF-16 field of
 * Radio.MaximumNameLengthIncludingNull, then an int count, then each key and value as
 * null-terminated UTF-16 strings. DecodePayload reads the same layout back in the same order into
 * a read-only dictionary. The parameterless constructor leaves both properties unset;
 * DecodePayload fills them.
 */
#region Using Declarations

using DordaVio;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

#endregion

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    internal sealed class PublishRadioPropertiesMessage : TelemetryMessage
    {
        internal PublishRadioPropertiesMessage(string radioName, IDictionary<string, string> properties)
            : base(TelemetryMessageType.PublishRadioProperties)
        {
            if (String.IsNullOrEmpty(radioName)) throw new ArgumentNullException(nameof(radioName));
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            // An empty dictionary is rejected here, so this constructor never starts with a zero
            // count.
            if (!properties.Any()) throw new ArgumentOutOfRangeException(nameof(properties));

            RadioName = radioName;
            // The wrapper stops callers from changing entries through Properties.
            Properties = new ReadOnlyDictionary<string, string>(properties);
        }

        internal PublishRadioPropertiesMessage()
            : base(TelemetryMessageType.PublishRadioProperties)
        {
        }

        public string RadioName { get; private set; }

        public IDictionary<string, string> Properties { get; private set; }

        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            writer.WriteUtf16String(RadioName, Radio.MaximumNameLengthIncludingNull);
            int count = Properties.Count;
            writer.Write(count);
            foreach (var p in Properties)
            {
                var value = p.Value;
                // A null value is written as an empty string, so it decodes as "" rather than
                // null.
                if (value == null) value = string.Empty;
                writer.WriteNullTerminatedUtf16String(p.Key);
                writer.WriteNullTerminatedUtf16String(value);
            }
        }

        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            // The payload must be longer than the name field plus the int count, so a length
            // exactly equal to those two is rejected too.
            if (length <= Radio.MaximumNameLengthIncludingNull + sizeof(int)) throw new ArgumentOutOfRangeException(nameof(length));

            RadioName = reader.ReadUtf16String(Radio.MaximumNameLengthIncludingNull);
            int count = reader.Read<int>();
            var dict = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = reader.ReadNullTerminatedUtf16String();
                string value = reader.ReadNullTerminatedUtf16String();
                // Add throws on a duplicate key, so a payload that repeats a key fails to decode.
                dict.Add(key, value);
            }

            Properties = new ReadOnlyDictionary<string, string>(dict);
            return true;
        }
    }
}
