/*
 * Adds round-button drawing settings to a toggle button: a border pen, a fill brush, text
 * visibility, an image template and an alternate image template. All of them are dependency
 * properties registered in the static constructor. The static constructor also points the default
 * style key at this type, so WPF looks up a theme style for RoundToggleButton instead of the plain
 * ToggleButton one. HasAlternateImage is derived once, during initialization, from whether an
 * alternate template was supplied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DordaVio.Toolset.Controls {
    public class RoundToggleButton : System.Windows.Controls.Primitives.ToggleButton {
        #region Dependency Properties
        public static readonly DependencyProperty BorderPenProperty;
        public static readonly DependencyProperty FillBrushProperty;
        public static readonly DependencyProperty TextVisibilityProperty;
        public static readonly DependencyProperty ImageTemplateProperty;
        public static readonly DependencyProperty AlternateImageTemplateProperty;
        public static readonly DependencyProperty HasAlternateImageProperty;
        #endregion
        #region Constructors
        /// <summary>
        /// All registrations and the style-key override run once per type, before the first
        /// instance is created.
        /// </summary>
        static RoundToggleButton() {
            ImageTemplateProperty = DependencyProperty.Register(nameof(ImageTemplate), typeof(ControlTemplate), typeof(RoundToggleButton), new UIPropertyMetadata(null));
            AlternateImageTemplateProperty = DependencyProperty.Register(nameof(AlternateImageTemplate), typeof(ControlTemplate), typeof(RoundToggleButton), new UIPropertyMetadata(null));
            HasAlternateImageProperty = DependencyProperty.Register(nameof(HasAlternateImage), typeof(bool), typeof(RoundToggleButton), new UIPropertyMetadata(false));
            BorderPenProperty = DependencyProperty.Register(nameof(BorderPen), typeof(Pen), typeof(RoundToggleButton), new UIPropertyMetadata(null));
            FillBrushProperty = DependencyProperty.Register(nameof(FillBrush), typeof(Brush), typeof(RoundToggleButton), new UIPropertyMetadata(null));
            TextVisibilityProperty = DependencyProperty.Register(nameof(TextVisibility), typeof(Visibility), typeof(RoundToggleButton), new UIPropertyMetadata(Visibility.Visible));
            // Without this override the control would use ToggleButton's default style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RoundToggleButton), new FrameworkPropertyMetadata(typeof(RoundToggleButton)));
        }
        #endregion
        #region Properties
        public ControlTemplate ImageTemplate {
            get => (ControlTemplate)GetValue(ImageTemplateProperty);
            set => SetValue(ImageTemplateProperty, value);
        }
        public ControlTemplate AlternateImageTemplate {
            get => (ControlTemplate)GetValue(AlternateImageTemplateProperty);
            set => SetValue(AlternateImageTemplateProperty, value);
        }
        /// <summary>
        /// The property has only a getter. Its value is written through SetValue in OnInitialized.
        /// </summary>
        public bool HasAlternateImage {
            get => (bool)GetValue(HasAlternateImageProperty);
        }
        public Pen BorderPen {
            get => (Pen)GetValue(BorderPenProperty);
            set => SetValue(BorderPenProperty, value);
        }
        public Brush FillBrush {
            get => (Brush)GetValue(FillBrushProperty);
            set => SetValue(FillBrushProperty, value);
        }
        public Visibility TextVisibility {
            get => (Visibility)GetValue(TextVisibilityProperty);
            set => SetValue(TextVisibilityProperty, value);
        }
        #endregion
        #region Event Methods
        /// <summary>
        /// The flag is computed once, when the element is initialized. No change callback is
        /// registered, so setting AlternateImageTemplate later does not update HasAlternateImage.
        /// </summary>
        protected override void OnInitialized(System.EventArgs e) {
            base.OnInitialized(e);
            // A value that is already true is kept. Otherwise the flag becomes true only when an
            // alternate template exists. For example, with AlternateImageTemplate null it stays
            // false.
            if (!HasAlternateImage) {
                SetValue(HasAlternateImageProperty, AlternateImageTemplate != null);
            }
        }
        #endregion
    }
}
