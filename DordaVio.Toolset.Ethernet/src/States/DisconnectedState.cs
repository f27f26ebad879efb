/*
 * State for a device that is not connected: it raises Connected when the device itself connects,
 * whether already at Initialize or later, and ignores auxiliary devices and disconnect reports.
 */
using System;
using System.Windows.Threading;

namespace DordaVio.Toolset.Ethernet.States
{
    internal class DisconnectedState : DeviceState
    {
        #region Constructor

        public DisconnectedState(EthernetDevice device)
            : base(device)
        {
        }

        #endregion

        #region Public properties

        public override DeviceStateType StateType
        {
            get
            {
                return DeviceStateType.Disconnected;
            }
        }

        #endregion

        #region Public methods

        public override void Initialize()
        {
            // Covers a connection made before this state was created, when no change event will
            // follow.
            if (Device.IsConnected)
            {
                OnConnected(EventArgs.Empty);
            }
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
