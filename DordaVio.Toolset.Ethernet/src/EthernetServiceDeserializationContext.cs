/*
 * Carries the EthernetService that deserialization works against, and rejects null at
 * construction.
 */
using System;

namespace DordaVio.Toolset.Ethernet
{
    internal class EthernetServiceDeserializationContext
    {
        public EthernetServiceDeserializationContext(EthernetService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            Service = service;
        }

        /// <summary>
        /// Only the constructor assigns it, so it is never null.
        /// </summary>
        public EthernetService Service { get; private set; }
    }
}
