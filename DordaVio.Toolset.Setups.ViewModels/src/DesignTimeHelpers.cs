/*
 * Detects whether the code runs inside a visual designer, and provides an attached IsHidden
 * property that hides an element by scaling it to zero, but only in design mode. IsInDesignMode
 * reads the designer flag once and caches it, and the IsHidden change callback checks that cached
 * flag before it touches the element's RenderTransform.
 */
namespace DordaVio.Toolset.Setups.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Media;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public static class DesignTimeHelpers
    {
        /// <summary>
        /// Null until IsInDesignMode is first read; after that it holds the cached answer, so the
        /// lookup runs only once.
        /// </summary>
        private static Boolean? s_isInDesignMode;
        public static Boolean IsInDesignMode
        {
            get
            {
                if (!s_isInDesignMode.HasValue)
                {
                    // The default metadata value of this property for FrameworkElement tells
                    // whether a designer hosts the process: true under a designer, false at run
                    // time.
                    DependencyProperty prop = DesignerProperties.IsInDesignModeProperty;
                    s_isInDesignMode
                        = (Boolean)DependencyPropertyDescriptor
                            .FromProperty(prop, typeof (FrameworkElement))
                            .Metadata.DefaultValue;
                }

                return s_isInDesignMode.Value;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
        public static void SetIsHidden(FrameworkElement element, Boolean value)
        {
            element.SetValue(IsHiddenProperty, value);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
        public static Boolean GetIsHidden(FrameworkElement element)
        {
            return (Boolean)element.GetValue(IsHiddenProperty);
        }

        public static readonly DependencyProperty IsHiddenProperty =
            DependencyProperty.RegisterAttached("IsHidden", typeof(Boolean), typeof(DesignTimeHelpers), new FrameworkPropertyMetadata(false, OnIsHiddenChanged));

        private static void OnIsHiddenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Outside a designer the attached value is still stored, but it has no visual effect.
            if (!IsInDesignMode)
                return;

            var element = (FrameworkElement)d;
            // A (0, 0) scale hides the element while it keeps its layout slot; setting the
            // property back to false clears RenderTransform to null, which also drops any other
            // transform the element had.
            element.RenderTransform = ((Boolean)e.NewValue) ? new ScaleTransform(0, 0) : null;
        }
    }
}
