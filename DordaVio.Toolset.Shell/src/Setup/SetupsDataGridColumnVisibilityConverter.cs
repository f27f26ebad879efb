/*
 * Turns column options into a Visibility for one grid column, which is passed as the converter
 * parameter. The column is Visible only when it is among the selected columns and Collapsed
 * otherwise. The multi-value form takes a bool flag and the options and consults the options only
 * when the flag is true. Neither direction converts back.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;

    /// <inheritdoc/>
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Inherits from framework UI class")]
    public sealed class SetupsDataGridColumnVisibilityConverter : IValueConverter, IMultiValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var visibility = Visibility.Collapsed;

            // Null options, a parameter that is not a SetupsDataGridColumn, or a column absent
            // from SelectedColumns all give Collapsed. In SetupsColumnOptions the fixed columns
            // are kept out of SelectedColumns, so they collapse here too.
            if (value is ISetupsColumnOptions columnOptions && parameter is SetupsDataGridColumn column && columnOptions.SelectedColumns.Contains(column))
            {
                visibility = Visibility.Visible;
            }

            return visibility;
        }

        /// <inheritdoc/>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A null array, or any count other than two (for example three bindings), throws.
            if ((values?.Length != 2))
            {
                throw new ArgumentOutOfRangeException("values must be equal to 2");
            }

            var visibility = Visibility.Collapsed;

            // A false or non-bool first value gives Collapsed without reading the options.
            if (values[0] is bool visible && visible)
            {
                visibility = (Visibility)Convert(values[1], targetType, parameter, culture);
            }

            return visibility;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
