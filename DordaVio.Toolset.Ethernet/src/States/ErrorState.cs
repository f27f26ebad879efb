/*
 * State entered on a device error: it logs the device key when created and passes every connect or
 * disconnect of the device itself on as Connected or Disconnected, ignoring auxiliary devices.
 */
using System;
using System.Windows.Threading;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.States
{
    internal class ErrorState : DeviceState
    {
        #region Constructor

        public ErrorState(EthernetDevice device)
            : base(device)
        {
            // Device is already set by the base constructor, so its Key can be logged here.
            Log.Add(Severity.Error, "ErrorState", "The device: {0} has entered the error state.", Device.Key);
        }

        #endregion

        #region Public properties

        public override DeviceStateType StateType
        {
            get
            {
                return DeviceStateType.Error;
            }
        }

        #endregion

        #region Public methods

        public override void Initialize()
        {
            // A device still connected at this point raises Disconnected, not Connected, without
            // waiting for a change event.
            if (Device.IsConnected)
            {
                OnDisconnected(EventArgs.Empty);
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
                else
                {
                    OnDisconnected(EventArgs.Empty);
                }
            }
        }

        #endregion
    }
}
