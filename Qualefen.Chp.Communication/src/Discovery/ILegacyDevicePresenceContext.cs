namespace Qualefen.Chp.Communication.Discovery
{
    /// <summary>
    /// This context exposes ancillary-style legacy details rather than device details.
    /// </summary>
    public interface ILegacyAuxiliaryDevicePresenceContext
    {
        /// <summary>
        /// The details of the device being presented. When the details changed event is raised these details are replaced with the updated set.
        /// </summary>
        ILegacyAncillaryDevicePresenceDetails Details { get; }

    }

    /// <summary>
    /// A consumer that keeps an old Details reference holds a stale set after an update.
    /// </summary>
    public interface ILegacyDevicePresenceContext
    {
        /// <summary>
        /// The details of the device being presented. When the details changed event is raised these details are replaced with the updated set.
        /// </summary>
        ILegacyDevicePresenceDetails Details { get; }
    }
}
