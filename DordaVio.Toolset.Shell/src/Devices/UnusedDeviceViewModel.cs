using System;
using System.Globalization;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Presents view model for unused <see cref="IBaseDeviceKey"/>.
    /// </summary>
    public class UnusedDeviceViewModel
    {
        private bool m_isSelected;

        /// <summary>
        /// Creates a new <see cref="UnusedDeviceViewModel"/> object with specified <see cref="IBaseDeviceKey"/>.
        /// </summary>
        /// <param name="key">The <see cref="IBaseDeviceKey"/>.</param>
        /// <param name="deviceNameCache">The <see cref="IDeviceNameCache"/> for querying device variants.</param>
        internal UnusedDeviceViewModel(IBaseDeviceKey key, IDeviceNameCache deviceNameCache)
        {
            // Both arguments are required; the cache is checked even when the key will not need
            // it.
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            if (deviceNameCache == null)
                throw new ArgumentNullException(nameof(deviceNameCache));

            Key = key;

            // A DeviceKey takes its name from the discovered variant when one was reported,
            // otherwise from the name cache looked up by its metadata name; its identifier is
            // always the serial number.
            if (key is DeviceKey deviceKey)
            {
                DeviceDisplayName = !string.IsNullOrEmpty(deviceKey.DiscoveredVariant) ?
                    deviceKey.DiscoveredVariant : deviceNameCache.GetDeviceName(deviceKey.MetadataName);

                DeviceIdentifier = deviceKey.SerialNumber.ToString(CultureInfo.CurrentCulture);
            }
            else
            {
                DeviceDisplayName = key.DeviceName;

                // Auxiliary keys prefer a serial number, then a non-empty id, then the display
                // name.
                if (key is AuxiliaryDeviceKey auxiliaryDeviceKey)
                {
                    if (auxiliaryDeviceKey.SerialNumber.HasValue)
                    {
                        DeviceIdentifier = auxiliaryDeviceKey.SerialNumber.Value.ToString(CultureInfo.CurrentCulture);
                    }
                    else if (!string.IsNullOrEmpty(auxiliaryDeviceKey.Id))
                    {
                        DeviceIdentifier = auxiliaryDeviceKey.Id;
                    }
                    else
                    {
                        // With neither a serial number nor an id, the display name doubles as the
                        // identifier so the list never shows an empty identifier.
                        DeviceIdentifier = DeviceDisplayName;
                    }
                }
                else
                {
                    // Other key types have no identifier of their own, so the display name is
                    // reused.
                    DeviceIdentifier = DeviceDisplayName;
                }
            }
        }

        /// <summary>
        /// Gets the device key.
        /// </summary>
        public IBaseDeviceKey Key { get; private set; }

        /// <summary>
        /// Gets the device display name.
        /// </summary>
        public string DeviceDisplayName { get; private set; }

        /// <summary>
        /// Gets the device identifier.
        /// </summary>        
        public string DeviceIdentifier { get; private set; }

        /// <summary>
        /// Gets or sets whether the device is selected.
        /// </summary>
        public bool IsSelected
        {
            get => m_isSelected;
            set
            {
                // The event fires only on a real change, so setting the same value twice raises
                // nothing.
                if (value != m_isSelected)
                {
                    m_isSelected = value;
                    OnIsSelectedChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when <see cref="IsSelected"/> property value changes.
        /// </summary>
        public event EventHandler IsSelectedChanged;

        /// <summary>
        /// Raises the <see cref="IsSelectedChanged"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
        private void OnIsSelectedChanged(EventArgs e)
        {
            IsSelectedChanged?.Invoke(this, e);
        }
    }
}
