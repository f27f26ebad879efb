/*
 * Pairs a decoded background outing summary with the address of the device that sent it, for the
 * socket handler's DataReceived event. Both values are required, and the constructor throws
 * ArgumentNullException if either is null.
 */
using System.Net;
using DordaVio.Toolset.Ethernet.Offload.Messages;

namespace DordaVio.Toolset.Ethernet.Offload
{
    class BackgroundOutingDataReceivedEventArgs
    {
        public IPAddress DeviceAddress { get; }

        public BackgroundOutingSummaryMessage Message { get; }

        public BackgroundOutingDataReceivedEventArgs(
            IPAddress deviceAddress,
            BackgroundOutingSummaryMessage message) {
            if (deviceAddress == null) {
                throw new System.ArgumentNullException($"{nameof(deviceAddress)}");
            }
            if (message == null) {
                throw new System.ArgumentNullException($"{nameof(message)}");
            }
            DeviceAddress = deviceAddress;
            Message = message;
        }
    }
}
