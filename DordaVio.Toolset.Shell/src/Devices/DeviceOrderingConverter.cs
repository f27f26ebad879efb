using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Converts the <see cref="DeviceOrdering"/> enum into a localized string.
    /// </summary>
    /// <seealso cref="System.Windows.Data.IValueConverter" />
    public class DeviceOrderingConverter : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceOrderingConverter"/> class.
        /// </summary>
        public DeviceOrderingConverter()
        {
            // The names are built once, in enum value order, with the culture current at
            // construction; a later culture change does not update them.
            IList<string> displayNames = new List<string>();
            foreach (DeviceOrdering ordering in Enum.GetValues(typeof(DeviceOrdering)))
            {
                // Reuses Convert, so every enum value must have a case there or construction
                // throws.
                displayNames.Add((string)this.Convert(ordering, typeof(string), null, CultureInfo.CurrentCulture));
            }

            this.DisplayNames = displayNames;
        }

        /// <summary>
        /// Gets the display names.
        /// </summary>
        /// <value>
        /// The display names.
        /// </value>
        public IEnumerable<string> DisplayNames { get; private set; }

        /// <summary>
        /// Converts the specified value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <exception cref="System.ArgumentNullException">targetType</exception>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == null)
            {
                throw new ArgumentNullException("targetType");
            }

            // The cast throws for null or a non-DeviceOrdering value; only targetType is checked
            // explicitly.
            var deviceOrdering = (DeviceOrdering)value;
            string stringValue;

            switch (deviceOrdering)
            {
                case DeviceOrdering.Product:
                    {
                        stringValue = DevicesResources.DeviceOrdering_Product;
                        break;
                    }

                case DeviceOrdering.Id:
                    {
                        // FindResource throws when the key is missing, and the cast throws if the
                        // resource is not a string.
                        stringValue = (string)Application.Current.FindResource("Labels.Id");
                        break;
                    }

                case DeviceOrdering.Name:
                    {
                        stringValue = (string)Application.Current.FindResource("Labels.Name");
                        break;
                    }

                case DeviceOrdering.Category:
                    {
                        stringValue = (string)Application.Current.FindResource("Labels.DeviceCategory");
                        break;
                    }

                case DeviceOrdering.SerialNumber:
                    {
                        stringValue = DevicesResources.DeviceOrdering_SerialNumber;
                        break;
                    }

                default:
                    {
                        // A new enum value without a case here fails at runtime, also from the
                        // constructor.
                        throw new DordaVio.UnexpectedEnumValueException("deviceOrdering", (int)deviceOrdering, typeof(DeviceOrdering));
                    }
            }

            return stringValue;
        }

        /// <summary>
        /// Converts back.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <exception cref="System.ArgumentNullException">targetType</exception>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == null)
            {
                throw new ArgumentNullException("targetType");
            }

            // Strings that match no label fall back to Product rather than failing.
            var deviceOrdering = DeviceOrdering.Product;
            // Comparison is exact and ordinal, so the text must equal the label produced by
            // Convert for the current resources.
            var enumValue = (string)value;
            // If two labels have the same text, the earlier branch wins and the later value cannot
            // be recovered.
            if (enumValue == DevicesResources.DeviceOrdering_Product)
            {
                deviceOrdering = DeviceOrdering.Product;
            }
            else if (enumValue == (string)Application.Current.FindResource("Labels.Id"))
            {
                deviceOrdering = DeviceOrdering.Id;
            }
            else if (enumValue == (string)Application.Current.FindResource("Labels.Name"))
            {
                deviceOrdering = DeviceOrdering.Name;
            }
            else if (enumValue == (string)Application.Current.FindResource("Labels.DeviceCategory"))
            {
                deviceOrdering = DeviceOrdering.Category;
            }
            else if (enumValue == DevicesResources.DeviceOrdering_SerialNumber)
            {
                deviceOrdering = DeviceOrdering.SerialNumber;
            }

            return deviceOrdering;
        }
    }
}
