/*
 * Provides an attached boolean that, once set to true on a FrameworkElement, keeps the element
 * from getting narrower than the widest width it has reached since then. The change callback
 * records the current ActualWidth and hooks SizeChanged. After that, each size change either
 * raises MinWidth back to the recorded width or, when the element did not shrink, moves the record
 * to the new width.
 */
namespace DordaVio.Toolset.Shell.Watch
{
    using System.Windows;
    using System.Windows.Controls;

    public static class StackPanelExtensions
    {
        private static readonly DependencyProperty PreventDecreaseInWidthProperty =
            DependencyProperty.RegisterAttached("PreventDecreaseInWidth", typeof(bool), typeof(StackPanelExtensions), new PropertyMetadata(false, OnPreventDecreaseInWidthChanged));

        public static bool GetPreventDecreaseInWidth(DependencyObject element)
        {
            return (bool)element.GetValue(PreventDecreaseInWidthProperty);
        }

        public static void SetPreventDecreaseInWidth(DependencyObject element, bool value)
        {
            element.SetValue(PreventDecreaseInWidthProperty, value);
        }

        private static void OnPreventDecreaseInWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element && (bool)e.NewValue)
            {
                // This is read when the property turns true, so an element that has not been laid
                // out yet starts with a floor of 0.
                double initialWidth = element.ActualWidth;

                element.SizeChanged += (sender, args) =>
                {
                    if (element.ActualWidth < initialWidth)
                    {
                        // Raising MinWidth raises another SizeChanged; e.g. floor 240 with new width
                        // 180 sets MinWidth to 240, so the element may still grow beyond it.
                        element.MinWidth = initialWidth;
                    }
                    else
                    {
                        initialWidth = element.ActualWidth;
                    }
                };
            }
        }
    }
}
