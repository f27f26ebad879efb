/*
 * Immutable record of another logger named in a summary's extended section (its name, serial
 * number and address), exposed through the ISynchronizedLogger interface.
 */
using System.Net;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    class BackgroundOutingSyncLogger : DordaVio.Toolset.Offload.ISynchronizedLogger
    {
        public string Name { get; }
        public int SerialNumber { get; }
        public IPAddress Address { get; }

        public BackgroundOutingSyncLogger( string name, int serialNumber, IPAddress address )
        {
            Name = name;
            SerialNumber = serialNumber;
            Address = address;
        }
    }
}
