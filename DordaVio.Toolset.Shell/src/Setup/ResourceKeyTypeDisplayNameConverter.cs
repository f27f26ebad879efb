/*
 * One-way WPF converter that maps a Type to the display name Setups.ResourceKey.GetTypeDisplayName
 * gives for it; ConvertBack always throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Shell.Setup
{
    public class ResourceKeyTypeDisplayNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any input that is not a Type, null included, returns UnsetValue, so the binding uses
            // its fallback or default value.
            object convertedValue = DependencyProperty.UnsetValue;

            var type = value as Type;
            if (type != null)
            {
                convertedValue = Setups.ResourceKey.GetTypeDisplayName(type);
            }

            return convertedValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
