using System;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Provides event data for the IDeviceViewModel.OrderingPropertyChanged event.
    /// </summary>
    public class OrderingPropertyChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderingPropertyChangedEventArgs"/> class.
        /// </summary>
        /// <param name="deviceOrdering">The device ordering.</param>
        public OrderingPropertyChangedEventArgs(DeviceOrdering deviceOrdering)
        {
            // Carries the ordering whose underlying property changed so listeners can decide
            // whether to resort.
            this.DeviceOrdering = deviceOrdering;
        }

        /// <summary>
        /// Gets the device ordering.
        /// </summary>
        public DeviceOrdering DeviceOrdering { get; private set; }
    }
}
