using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Identifies the decode information of a telemetry stream: the key the stream carries and
    /// the setup and device it was made for.
    /// </summary>
    [Serializable]
    public sealed class TelemetryDecodeInformation
    {
        public TelemetryDecodeInformation(ushort key, Guid setupIdentifier, string deviceName, int serialNumber, DateTime creationTime)
        {
            Key = key;
            SetupIdentifier = setupIdentifier;
            DeviceName = deviceName;
            SerialNumber = serialNumber;
            CreationTime = creationTime;
        }

        public ushort Key { get; }

        public Guid SetupIdentifier { get; }

        public string DeviceName { get; }

        public int SerialNumber { get; }

        public DateTime CreationTime { get; }
    }
}
