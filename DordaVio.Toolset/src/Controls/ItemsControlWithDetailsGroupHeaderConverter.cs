/*
 * Builds a group header as the group's name followed by its item count in parentheses, using
 * Default for a null or empty name when Default is set. Any other input converts to null, and
 * ConvertBack always throws.
 */
namespace DordaVio.Toolset.Controls
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    public class ItemsControlWithDetailsGroupHeaderConverter : IValueConverter
    {
        #region Properties

        public object Default { get; set; }

        #endregion

        #region Methods

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            string result = null;
            if (value is CollectionViewGroup collectionViewGroup)
            {
                object name = null;
                if (Default != null)
                {
                    // A null or empty string name is replaced by Default: Name "" with Default
                    // "Other" and 3 items gives "Other (3)". When Default is null, name stays null
                    // and the group's own Name is formatted instead.
                    name = collectionViewGroup.Name is string n
                        ? string.IsNullOrEmpty(n) ? Default : n
                        : collectionViewGroup.Name == null
                            ? Default
                            : collectionViewGroup.Name;
                }

                result = string.Format(CultureInfo.CurrentCulture, "{0} ({1})", name ?? collectionViewGroup.Name, collectionViewGroup.ItemCount);
            }

            return result;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture) => throw new NotImplementedException();

        #endregion
    }
}
