namespace DordaVio.Toolset
{
    /// <summary>
    /// The states a device passes through in the Toolset. Each member has its label in
    /// EnumLabelsResources under "DeviceStateType_" and its name.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(EnumLabelsResources))]
    public enum DeviceStateType
    {
        Disconnected,
        Initializing,
        Idle,
        Busy,
        CheckingDataSets,
        Sending,
        SendingToAuxiliaries,
        SendingUpdates,
        Offloading,
        UpdatingFirmware,
        Error,
        NotSupported,
        Unavailable,
        Disposed,
    }
}
