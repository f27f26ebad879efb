/*
 * Immutable name, serial number and address of one synchronized logger; the internal constructor
 * keeps creation inside the assembly, where the summary parser makes them.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System.Net;

    public sealed class BackgroundOutingSyncLogger : ISynchronizedLogger
    {
        internal BackgroundOutingSyncLogger(string name, int serialNumber, IPAddress address)
        {
            Name = name;
            SerialNumber = serialNumber;
            Address = address;
        }

        public string Name { get; }

        public int SerialNumber { get; }

        public IPAddress Address { get; }
    }
}
