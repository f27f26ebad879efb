/*
 * Presence contexts for discovered devices: each kind exposes Details with a DetailsChanged event
 * and inherits RaiseChange from the shared base, but only the main-device context has a settable
 * Details and a list of ancillaries.
 */
using System;
using System.Collections.Generic;

namespace Qualefen.Chp.Communication.Discovery
{
    public interface IAuxiliaryDevicePresenceContext : IBaseDevicePresenceContext
    {
        AncillaryDevicePresenceDetails Details { get; }
        event EventHandler DetailsChanged;
    }

    public interface IBaseDevicePresenceContext
    {
        void RaiseChange();
    }

    public interface IDevicePresenceContext : IBaseDevicePresenceContext
    {
        DevicePresenceDetails Details { get; set; }
        event EventHandler DetailsChanged;
        IEnumerable<AncillaryDevicePresenceDetails> AncillaryDevices { get; }
        /// <summary>
        /// Ancillaries are keyed by AncillaryDeviceKey, and both add and remove report their
        /// outcome as a bool.
        /// </summary>
        bool AddAncillaryDevice(AncillaryDeviceKey ancillaryKey, AncillaryDevicePresenceDetails details);
        bool RemoveAncillaryDevice(AncillaryDeviceKey ancillaryKey);
    }
}
