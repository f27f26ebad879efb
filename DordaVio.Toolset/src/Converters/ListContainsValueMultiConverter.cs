/*
 * Reports, as a boolean, whether whichever of the two bound values is an IList contains the other
 * value; ConvertBack always throws, so the converter only works one way.
 */
namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Determines whether a list contains a specific value.
    /// </summary>
    public class ListContainsValueMultiConverter : IMultiValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            if (values.Length != 2)
            {
                throw new ArgumentException("This multibinding can only take 2 source bindings.");
            }

            // Either order works, and values[0] is tried as the list first, so if both are lists
            // values[1] becomes the item; if neither is a list, source stays null and the result
            // is false.
            object item = null;
            IList source = values[0] as IList;
            if (source != null)
            {
                item = values[1];
            }
            else
            {
                source = values[1] as IList;
                if (source != null)
                {
                    item = values[0];
                }
            }

            bool result = false;
            if ((source != null) && (source.Count > 0))
            {
                // Only the first element's type is compared, and a null item or null first element
                // skips the check; for example, an int item against a list of longs throws.
                if ((item != null) && (source[0] != null) && (item.GetType() != source[0].GetType()))
                {
                    throw new ArgumentException("The item must have the same type as the elements of the collection");
                }

                // An empty list returns false without any type check.
                result = source.Contains(item);
            }

            return result;
        }

        /// <inheritdoc/>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
