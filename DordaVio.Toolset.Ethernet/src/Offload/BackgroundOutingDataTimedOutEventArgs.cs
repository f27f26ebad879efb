/*
 * Names the device whose background outing requests went unanswered, for the socket handler's
 * DataTimedOut event. A null address is rejected.
 */
using System;
using System.Net;

namespace DordaVio.Toolset.Ethernet.Offload
{
    class BackgroundOutingDataTimedOutEventArgs : EventArgs
    {
        public IPAddress DeviceAddress { get; }

        public BackgroundOutingDataTimedOutEventArgs( IPAddress deviceAddress ) 
        {
            if( deviceAddress == null )
            {
                throw new ArgumentNullException( $"{nameof( deviceAddress )}" );
            }
            DeviceAddress = deviceAddress;
        }
    }
}
