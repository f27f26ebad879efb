using System;
using System.Net;

namespace Qualefen.Chp.Communication.Offload
{
    /// <summary>
    /// Event argument for when background outing data times out.
    /// </summary>
    public class BackgroundOutingDataTimedOutEventArgs : EventArgs
    {
        #region Public Properties
        /// <summary>
        /// Gets the device that has timed out.
        /// </summary>
        public IPAddress DeviceAddress { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="BackgroundOutingDataTimedOutEventArgs"/>.
        /// </summary>
        /// <param name="deviceAddress">The device this timeout relates to.</param>
        /// <exception cref="ArgumentNullException"><paramref name="deviceAddress"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public BackgroundOutingDataTimedOutEventArgs(IPAddress deviceAddress)
        {
            // A null address throws, so handlers can always identify the device that timed out.
            if (deviceAddress == null)
            {
                throw new ArgumentNullException(nameof(deviceAddress));
            }

            // The address is fixed after construction, as the setter is private.
            DeviceAddress = deviceAddress;
        }
        #endregion
    }
}
