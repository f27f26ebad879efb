/*
 * One-way WPF converter that shows the name of the setup node editing a given setup element.
 * Non-element input yields DependencyProperty.UnsetValue, and ConvertBack throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Shell.Setup
{
    public class SetupElementNodeNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object convertedValue = DependencyProperty.UnsetValue;

            SetupElement setupElement = value as SetupElement;
            if (setupElement != null)
            {
                // The editing node is looked up again on every conversion rather than cached.
                convertedValue = setupElement.FindEditingSetupNode().Name;
            }

            return convertedValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
