/*
 * Turns a bound Color into a new SolidColorBrush for one-way bindings, passes UnsetValue through
 * unchanged, and refuses to convert back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DordaVio.Toolset.Controls
{
    public class ColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a boxed Color, including null, makes the cast throw.
            if (value != DependencyProperty.UnsetValue)
                return new SolidColorBrush((Color)value);

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
