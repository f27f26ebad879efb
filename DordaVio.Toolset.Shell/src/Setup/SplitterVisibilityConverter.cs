namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// A converter used to control the visibility of the splitter between the setup tabs
    /// and the columns. 
    /// </summary>
    /// <remarks>
    /// The splitter visibility is controlled on the visibility of non-fixed columns as
    /// they are the ones that can come and go. This class supports multi-value binding
    /// where the first element is the instance of the <see cref="ISideMenuViewModel"/>
    /// and the second element is the <see cref="ISideMenuItemViewModel"/>.
    /// </remarks>
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Inherits from framework UI class")]
    public sealed class SplitterVisibilityConverter : IMultiValueConverter
    {
        /// <inheritdoc />
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The casts throw unless the binding supplies the menu view model first and then the
            // item.
            var selectedTab = (ISideMenuViewModel)values[0];
            var item = (ISideMenuItemViewModel)values[1];
            var visibility = Visibility.Collapsed;

            // A splitter shows only when its own item is displayed and some later item is
            // displayed as well, so the last visible item gets none.
            if (item.Display)
            {
                var currentTabIndex = selectedTab.Items.IndexOf(item);

                for (var index = currentTabIndex + 1; index < selectedTab.Items.Count; index++)
                {
                    var otherItem = selectedTab.Items[index];

                    if (otherItem.Display)
                    {
                        visibility = Visibility.Visible;
                        break;
                    }
                }
            }

            return visibility;
        }

        /// <inheritdoc />
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
