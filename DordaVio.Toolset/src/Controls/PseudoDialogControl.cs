/*
 * Holds the settings for a dialog-like frame as dependency properties: a title, a margin,
 * horizontal and vertical alignment, and scroll bar visibility for each axis. The class has no
 * logic of its own and never reads these values itself. Whatever style or binding uses them
 * decides how they are drawn. Values can come from XAML, styles or bindings through the WPF
 * property system.
 */
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Controls {
    public class PseudoDialogControl : ContentControl {
        #region DependencyProperties
        /// <summary>
        /// No default value is given, so an unset title reads as null.
        /// </summary>
        public static readonly DependencyProperty DialogTitleProperty = DependencyProperty.Register("DialogTitle", typeof(string), typeof(PseudoDialogControl), new UIPropertyMetadata());
        /// <summary>
        /// The default is a uniform margin of 10 device-independent units on every side.
        /// </summary>
        public static readonly DependencyProperty DialogMarginProperty = DependencyProperty.Register("DialogMargin", typeof(Thickness), typeof(PseudoDialogControl), new UIPropertyMetadata(new Thickness(10.0)));
        public static readonly DependencyProperty HorizontalDialogAlignmentProperty = DependencyProperty.Register("HorizontalDialogAlignment", typeof(HorizontalAlignment), typeof(PseudoDialogControl), new UIPropertyMetadata(HorizontalAlignment.Center));
        public static readonly DependencyProperty VerticalDialogAlignmentProperty = DependencyProperty.Register("VerticalDialogAlignment", typeof(VerticalAlignment), typeof(PseudoDialogControl), new UIPropertyMetadata(VerticalAlignment.Center));
        /// <summary>
        /// Auto shows a scroll bar only when the content is larger than the visible area.
        /// </summary>
        public static readonly DependencyProperty HorizontalDialogScrollBarVisibilityProperty = DependencyProperty.Register("HorizontalDialogScrollBarVisibility", typeof(ScrollBarVisibility), typeof(PseudoDialogControl), new UIPropertyMetadata(ScrollBarVisibility.Auto));
        public static readonly DependencyProperty VerticalDialogScrollBarVisibilityProperty = DependencyProperty.Register("VerticalDialogScrollBarVisibility", typeof(ScrollBarVisibility), typeof(PseudoDialogControl), new UIPropertyMetadata(ScrollBarVisibility.Auto));
        #endregion
        #region Constructors
        /// <summary>
        /// The constructor does no work, so every default comes from the property metadata above.
        /// </summary>
        public PseudoDialogControl() {
        }
        #endregion
        #region Properties
        /// <summary>
        /// These wrappers only forward to GetValue and SetValue. Bindings and XAML can set the
        /// value through the dependency property without calling the CLR setter, so any logic added
        /// to a setter here would be skipped.
        /// </summary>
        public string DialogTitle {
            get => (string)GetValue(DialogTitleProperty);
            set => SetValue(DialogTitleProperty, value);
        }
        public Thickness DialogMargin {
            get => (Thickness)GetValue(DialogMarginProperty);
            set => SetValue(DialogMarginProperty, value);
        }
        public HorizontalAlignment HorizontalDialogAlignment {
            get => (HorizontalAlignment)GetValue(HorizontalDialogAlignmentProperty);
            set => SetValue(HorizontalDialogAlignmentProperty, value);
        }
        public VerticalAlignment VerticalDialogAlignment {
            get => (VerticalAlignment)GetValue(VerticalDialogAlignmentProperty);
            set => SetValue(VerticalDialogAlignmentProperty, value);
        }
        public ScrollBarVisibility HorizontalDialogScrollBarVisibility {
            get => (ScrollBarVisibility)GetValue(HorizontalDialogScrollBarVisibilityProperty);
            set => SetValue(HorizontalDialogScrollBarVisibilityProperty, value);
        }
        public ScrollBarVisibility VerticalDialogScrollBarVisibility {
            get => (ScrollBarVisibility)GetValue(VerticalDialogScrollBarVisibilityProperty);
            set => SetValue(VerticalDialogScrollBarVisibilityProperty, value);
        }
        #endregion
    }
}
