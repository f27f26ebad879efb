/*
 * Holds a device's name, IP endpoint and byte order, all set once in the constructor and read-only
 * afterwards.
 */
using System.Net;

namespace Qualefen.Chp.FirmwareUpdate
{
    internal class ConnectionInfo
    {
        public ConnectionInfo(string deviceName, IPEndPoint address, bool isLittleEndian)
        {
            DeviceName = deviceName;
            Address = address;
            IsLittleEndian = isLittleEndian;
        }

        public string DeviceName { get; }
        public IPEndPoint Address { get; }
        public bool IsLittleEndian { get; }
    }
}
