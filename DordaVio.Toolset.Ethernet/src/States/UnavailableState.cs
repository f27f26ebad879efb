/*
 * State for an unavailable device: Initialize does nothing, and Connected is raised only when the
 * device itself reports a connection; disconnects and auxiliary devices are ignored.
 */
using System;

namespace DordaVio.Toolset.Ethernet.States
{
    internal class UnavailableState : DeviceState
    {
        public UnavailableState(EthernetDevice device)
            : base(device)
        {
        }

        #region Public properties

        public override DeviceStateType StateType
        {
            get
            {
                return DeviceStateType.Unavailable;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Unlike DisconnectedState, a device already connected at this point raises nothing until
        /// its next change event.
        /// </summary>
        public override void Initialize()
        {
        }

        #endregion

        #region Protected methods

        protected override void OnConnectionStateChanged(String ancillaryName, Boolean isConnected)
        {
            if (String.IsNullOrEmpty(ancillaryName))
            {
                // Generic device
                if (isConnected)
                {
                    OnConnected(EventArgs.Empty);
                }
            }
        }

        #endregion
    }
}
