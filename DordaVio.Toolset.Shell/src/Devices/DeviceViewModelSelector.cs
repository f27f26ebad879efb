using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Selects a template based on the type of device and is aux device or not.
    /// </summary>
    /// <seealso cref="System.Windows.Controls.DataTemplateSelector" />
    public sealed class DeviceViewModelSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets or sets the device template.
        /// </summary>
        /// <value>
        /// The device template.
        /// </value>
        public DataTemplate Device { get; set; }

        /// <summary>
        /// Gets or sets the auxiliary device template.
        /// </summary>
        /// <value>
        /// The auxiliary device template.
        /// </value>
        public DataTemplate AuxiliaryDevice { get; set; }

        /// <summary>
        /// When overridden in a derived class, returns a <see cref="T:System.Windows.DataTemplate"/> based on custom logic.
        /// </summary>
        /// <param name="item">The data object for which to select the template.</param>
        /// <param name="container">The data-bound object.</param>
        /// <returns>
        /// Returns a <see cref="T:System.Windows.DataTemplate"/> or null. The default value is null.
        /// </returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            DataTemplate template;
            // Types are tested in order, so an item matching both checks gets the Device template.
            if (item is DeviceViewModel)
            {
                template = this.Device;
            }
            else if (item is AuxiliaryDeviceViewModel)
            {
                template = this.AuxiliaryDevice;
            }
            else
            {
                // Unknown items get an empty template, so they show nothing.
                template = new System.Windows.DataTemplate();
            }

            return template;
        }
    }
}
