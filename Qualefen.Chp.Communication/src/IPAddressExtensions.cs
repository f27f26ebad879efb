using System;
using System.Net;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// Helpers for IPv4 addresses.
    /// </summary>
    public static class IPAddressExtensions
    {
        /// <summary>
        /// Guesses the subnet mask of an IPv4 address from its address class, for interfaces that
        /// report no mask: class A gives 255.0.0.0, class B 255.255.0.0 and class C 255.255.255.0.
        /// Other addresses give 255.255.255.255.
        /// </summary>
        /// <param name="address">The IPv4 address.</param>
        /// <returns>The guessed mask.</returns>
        public static IPAddress GuessSubnetMask(this IPAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            byte first = address.GetAddressBytes()[0];
            if (first < 128)
            {
                return new IPAddress(new byte[] { 255, 0, 0, 0 });
            }
            if (first < 192)
            {
                return new IPAddress(new byte[] { 255, 255, 0, 0 });
            }
            if (first < 224)
            {
                return new IPAddress(new byte[] { 255, 255, 255, 0 });
            }

            return IPAddress.Broadcast;
        }
    }
}
