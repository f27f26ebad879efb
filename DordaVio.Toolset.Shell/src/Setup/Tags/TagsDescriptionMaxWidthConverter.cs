using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.Setup.Tags
{

    /// <summary>
    /// Gives the width left for the tag description text once the two fixed columns and the margin
    /// are taken off.
    /// </summary>
    public sealed class TagsDescriptionMaxWidthConverter : IMultiValueConverter
    {
        /// <summary>
        /// Convert a list of values, actualWidth, Column0 actualWidth, Column1 actualWidth, Column2 margin
        /// The code validates correct use of this converter by parameter type casting, so that if the number
        /// of calling arguments or the types are wrong it simply returns 10
        /// </summary>
        /// <param name="values">An array of values created by an multi value binding.</param>
        /// <param name="targetType">unused parameter</param>
        /// <param name="parameter">unused parameter</param>
        /// <param name="culture">unused parameter</param>
        /// <returns>The resulting value or 10</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double maxWidth = 10;
            if (values != null)
            {
                if (values.Length == 4)
                {
                    // Values that are still unset during layout, such as UnsetValue, fail these
                    // type tests, and the result falls back to 10.
                    if (values[0] is double && values[1] is double && values[2] is double && values[3] is Thickness)
                    {
                        var totalActualWidth = (double)values[0];
                        var column0ActualWidth = (double)values[1];
                        var column1ActualWidth = (double)values[2];
                        var tagActualMargin = (Thickness)values[3];

                        // Never less than 10. For example, 300 - 100 - 80 - 5 - 5 gives 110, while
                        // a negative result gives 10.
                        maxWidth = Math.Max(totalActualWidth - column0ActualWidth - column1ActualWidth -
                                            tagActualMargin.Left - tagActualMargin.Right, maxWidth);
                    }
                }
            }

            return maxWidth;
        }

        /// <summary>
        /// If the ConvertBack function is required, do not use this.
        /// </summary>
        /// <param name="value">Unsupported.</param>
        /// <param name="targetTypes">Unsupported.</param>
        /// <param name="parameter">Unsupported.</param>
        /// <param name="culture">Unsupported.</param>
        /// <returns>Unsupported.</returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
