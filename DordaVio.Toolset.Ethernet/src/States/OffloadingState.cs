namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// State used when downloading data.
    /// </summary>
    internal sealed class OffloadingState : DeviceState
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OffloadingState"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        public OffloadingState(EthernetDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Gets the type of the state.
        /// </summary>
        /// <value>The type of the state.</value>
        public override DeviceStateType StateType
        {
            // Offloading has no Initialize work; the only transition it triggers itself is the
            // forced disconnect when the primary device, named by a null or empty ancillary name,
            // drops.
            get { return DeviceStateType.Offloading; }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Initialize()
        {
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
    }
}
