using System;
using System.Collections.ObjectModel;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Holds the device the user works with (the active device), which the setup, watch and
    /// offload views follow.
    /// </summary>
    public interface ICommsManager
    {
        /// <summary>
        /// Gets or sets the active device; <c>null</c> when there is none.
        /// </summary>
        IDevice ActiveDevice { get; set; }

        /// <summary>
        /// Occurs before the <see cref="ActiveDevice"/> property changes.
        /// </summary>
        event EventHandler ActiveDeviceChanging;

        /// <summary>
        /// Occurs after the <see cref="ActiveDevice"/> property has changed.
        /// </summary>
        event EventHandler ActiveDeviceChanged;

        /// <summary>
        /// Gets the devices of the services the Toolset works with (those the offload section lists); it reports
        /// each device that joins or leaves.
        /// </summary>
        ObservableCollection<IDevice> ConnectedDevices { get; }
    }
}
