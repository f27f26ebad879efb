using System;
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Shows an <see cref="IPAddress"/> as text and reads it back, for the address boxes of the device dialogs
    /// (WPF has no converter of its own for the type). Only four dotted numbers are read, so that an address half
    /// typed (which <see cref="IPAddress.TryParse(string, out IPAddress)"/> would take, "192.168" as 192.0.0.168)
    /// sets nothing: the box shows a conversion error instead.
    /// </summary>
    public class IPAddressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string ?? string.Empty;
            return text.Split('.').Length == 4 && IPAddress.TryParse(text, out IPAddress address) ? address : DependencyProperty.UnsetValue;
        }
    }
}
