/*
 * Holds the deserialized presence details of a main device, refusing a null details object.
 */
using System;
using Qualefen.Chp.Communication.Discovery;

namespace DordaVio.Toolset.Ethernet.Discovery
{
    internal class DevicePresenceContext : ILegacyDevicePresenceContext
    {
        public DevicePresenceContext(ILegacyDevicePresenceDetails details)
        {
            if (details == null)
            {
                throw new ArgumentNullException(nameof(details));
            }

            Details = details;
        }

        public ILegacyDevicePresenceDetails Details { get; }
    }
}
