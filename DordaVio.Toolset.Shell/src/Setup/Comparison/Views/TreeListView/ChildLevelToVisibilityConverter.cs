/*
 * Maps a tree row's integer level to a Visibility, so elements bound to the level can show on
 * child rows and stay hidden on top-level rows.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView
{   
    internal class ChildLevelToVisibilityConverter : IValueConverter
    {
        public ChildLevelToVisibilityConverter()
        {
            ChildLevelResult = Visibility.Visible;
            TopLevelResult = Visibility.Collapsed;
        }

        public object Convert(object treeLevel, Type type, object parameter, CultureInfo culture)
        {            
            // The value must be a boxed int: level 0 gives TopLevelResult (Collapsed by default)
            // and level 2 gives ChildLevelResult (Visible by default).
            return ((int)treeLevel > 0) ? ChildLevelResult : TopLevelResult;
        }

        public object ConvertBack(object treeLevel, Type type, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public Visibility ChildLevelResult { get; set; }

        public Visibility TopLevelResult { get; set; }
    }
}
