/*
 * Picks the remote discovery port from two flags: legacy detection uses 13000; otherwise little
 * endian uses 50001 and big endian uses 50000.
 */
using System.Collections.Generic;
using System.Net;

namespace Qualefen.Chp.Communication.Discovery
{
    internal class ChpDiscoverySocketHandler : DiscoverySocketHandler
    {
        private const ushort s_bigEndianRemoteDiscoveryPort = 50000;
        private const ushort s_legacyRemoteDiscoveryPort = 13000;
        private const ushort s_littleEndianRemoteDiscoveryPort = 50001;
        /// <summary>
        /// The legacy flag wins over endianness, so passing both as true still gives port 13000.
        /// </summary>
        public ChpDiscoverySocketHandler(IEnumerable<IPAddress> remoteAddresses, bool detectingLegacyPorts, bool isLittleEndian)
            : base(remoteAddresses, detectingLegacyPorts, isLittleEndian, detectingLegacyPorts ? s_legacyRemoteDiscoveryPort : (isLittleEndian ? s_littleEndianRemoteDiscoveryPort : s_bigEndianRemoteDiscoveryPort))
        {
        }
    }
}
