namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// State used when the selected firmware does not support logging.
    /// </summary>
    /// <remarks>
    /// This class generally exists to handle the common case that a device
    /// is not connected; without it every state property/event handler would
    /// end up with a null parameter to check for etc. 
    /// </remarks>
    internal class NotSupportedState : DeviceState
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotSupportedState"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        public NotSupportedState(EthernetDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Initialize()
        {
            // Force a disconnect if not actually connected as some state may have
            // failed to initialize and put the system into a bad state
            if (!Device.IsConnected)
                OnDisconnected(System.EventArgs.Empty);
        }

        /// <summary>
        /// Checks if the connection state has changed.
        /// </summary>
        /// <param name="ancillaryName">Name of the ancillary.</param>
        /// <param name="isConnected">if set to <c>true</c> an ancillary is connected; otherwise <c>false</c>.</param>
        protected override void OnConnectionStateChanged(string ancillaryName, bool isConnected)
        {
            // Force a disconnect if the primary device goes away as the connections
            // may be in an unstable state
            if (string.IsNullOrEmpty(ancillaryName) && !isConnected)
                OnDisconnected(System.EventArgs.Empty);
        }

        /// <summary>
        /// Gets the type of the state.
        /// </summary>
        /// <value>The type of the state.</value>
        public override DeviceStateType StateType
        {
            // Fixed state type, so a device in this state always reports NotSupported whatever
            // firmware or connection change follows; leaving it goes only through the disconnect
            // raised in Initialize or on primary loss.
            get { return DeviceStateType.NotSupported; }
        }
    }
}
