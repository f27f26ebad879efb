using System;
using System.Net;
using Qualefen.Chp.Communication.Offload.Messages;

namespace Qualefen.Chp.Communication.Offload
{
    /// <summary>
    /// Event arguments for when outing data is received at high-speed.
    /// </summary>
    public class BackgroundOutingDataReceivedEventArgs
    {
        #region Public Properties
        /// <summary>
        /// Gets the device this outing data is from.
        /// </summary>
        public IPAddress DeviceAddress { get; private set; }

        /// <summary>
        /// Gets the message containing outing data that was received at high-speed.
        /// </summary>
        public BackgroundOutingSummaryMessage Message { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="BackgroundOutingDataReceivedEventArgs"/>.
        /// </summary>
        /// <param name="deviceAddress">The address of the device this outing data relates to.</param>
        /// <param name="message">The background outing message received from that device.</param>
        /// <exception cref="ArgumentNullException"><paramref name="deviceAddress"/> or <paramref name="message"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public BackgroundOutingDataReceivedEventArgs(IPAddress deviceAddress, BackgroundOutingSummaryMessage message)
        {
            // Both values are required, so a handler can always rely on DeviceAddress and Message
            // being set.
            if (deviceAddress == null)
            {
                throw new ArgumentNullException(nameof(deviceAddress));
            }

            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Both setters are private, so the values are fixed once the object is built.
            DeviceAddress = deviceAddress;
            Message = message;
        }
        #endregion
    }
}
