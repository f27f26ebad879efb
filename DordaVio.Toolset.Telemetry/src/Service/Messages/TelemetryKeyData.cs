using System;

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// A telemetry key as passed between toolsets: the key, the setup and device that send it, and
    /// when it was learnt.
    /// </summary>
    internal sealed class TelemetryKeyData : IEquatable<TelemetryKeyData>
    {
        public TelemetryKeyData(ushort telemetryKey, Guid setupIdentifier, string deviceName, int serialNumber, DateTime creationTime)
        {
            TelemetryKey = telemetryKey;
            SetupIdentifier = setupIdentifier;
            DeviceName = deviceName ?? string.Empty;
            SerialNumber = serialNumber;
            CreationTime = creationTime;
        }

        public TelemetryKeyData(TelemetryDecodeInformation information, string deviceName)
            : this(information.Key, information.SetupIdentifier, deviceName, information.SerialNumber, information.CreationTime)
        {
        }

        public ushort TelemetryKey { get; }

        public Guid SetupIdentifier { get; }

        public string DeviceName { get; }

        public int SerialNumber { get; }

        public DateTime CreationTime { get; }

        internal void Encode(ByteWriter writer)
        {
            writer.Write(TelemetryKey);
            writer.WriteRawBytes(SetupIdentifier.ToByteArray());
            writer.WriteNullTerminatedUtf16String(DeviceName);
            writer.Write(SerialNumber);
            writer.Write(CreationTime.ToBinary());
        }

        /// <summary>
        /// Reads the next key of a message payload of <paramref name="length"/> bytes, or returns
        /// null at the end of the payload.
        /// </summary>
        internal static TelemetryKeyData Decode(ByteReader reader, int length)
        {
            if (reader.Stream.Position >= TelemetryMessage.FixedHeaderSize + length)
                return null;

            ushort key = reader.Read<ushort>();
            byte[] setupIdentifier = new byte[16];
            reader.ReadRawBytes(setupIdentifier);
            string deviceName = reader.ReadNullTerminatedUtf16String();
            int serialNumber = reader.Read<int>();
            DateTime creationTime = DateTime.FromBinary(reader.Read<long>());

            return new TelemetryKeyData(key, new Guid(setupIdentifier), deviceName, serialNumber, creationTime);
        }

        public bool Equals(TelemetryKeyData other)
        {
            return other != null && TelemetryKey == other.TelemetryKey && SetupIdentifier == other.SetupIdentifier && SerialNumber == other.SerialNumber;
        }

        public override bool Equals(object obj) => Equals(obj as TelemetryKeyData);

        public override int GetHashCode() => TelemetryKey ^ SetupIdentifier.GetHashCode() ^ SerialNumber;
    }
}
