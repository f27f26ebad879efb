namespace DordaVio.Toolset
{
    /// <summary>
    /// Extension class for the <see cref="DeviceStateType"/> enum
    /// </summary>
    public static class DeviceStateTypeExtensions
    {
        /// <summary>
        /// Gets whether an <see cref="Device"/> in the specified <paramref name="state"/> may send settings or downloads
        /// </summary>
        /// <param name="state">The state to return sending status for</param>
        /// <returns><see langword="true" /> if the device does send, else <see langword="false"/></returns>
        public static bool IsSending(this DeviceStateType state)
        {
            bool isSending;
            // Every defined state is listed explicitly so that adding a state to the enum throws
            // here until it is classified.
            switch (state)
            {
                case DeviceStateType.Disconnected:
                case DeviceStateType.Initializing:
                case DeviceStateType.Idle:
                case DeviceStateType.Busy:
                case DeviceStateType.CheckingDataSets:
                case DeviceStateType.Error:
                case DeviceStateType.NotSupported:
                case DeviceStateType.Disposed:
                case DeviceStateType.Offloading:
                case DeviceStateType.UpdatingFirmware:
                case DeviceStateType.Unavailable:
                    isSending = false;
                    break;
                case DeviceStateType.Sending:
                case DeviceStateType.SendingToAuxiliaries:
                case DeviceStateType.SendingUpdates:
                    isSending = true;
                    break;
                default:
                    // Reached only for values outside the listed members, such as an integer cast
                    // to the enum.
                    throw new UnexpectedEnumValueException(nameof(state), (int)state, typeof(DeviceStateType));
            }

            return isSending;
        }
    }
}
