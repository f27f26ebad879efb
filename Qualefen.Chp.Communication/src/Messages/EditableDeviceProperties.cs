namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// This enum indicates which device properties are currently editable in a
    /// given device, and should be used whenever assigning to the device's
    /// <c>Features</c> property.
    /// </summary>
    [System.Flags]
    public enum EditableDeviceProperties : uint
    {
        /// <summary>
        /// Nothing is editable.
        /// </summary>
        None = 0,

        /// <summary>
        /// Device name can be changed.
        /// </summary>
        Name = 1,

        /// <summary>
        /// IP address and port settings can be changed.
        /// </summary>
        Network = 2,

        /// <summary>
        /// The association IP address can be changed.
        /// </summary>
        Association = 4,

        /// <summary>
        /// All device properties are editable.
        /// </summary>
        All = Name | Network | Association,
    }
}
