/*
 * Button with extra dependency properties for an image template, a border pen, text visibility and
 * whether mouse presses reach the button's handling. The static constructor registers them and
 * points the default style key at this type. When CommandParameter changes, the command is
 * reassigned so CanExecute is evaluated again. When IsMouseClickVisible is false, the mouse-down
 * overrides skip the base button handling.
 */
namespace DordaVio.Toolset.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;

    public class RoundButton : Button
    {

        #region Static Fields

        public static readonly DependencyProperty ImageTemplateProperty;
        public static readonly DependencyProperty BorderPenProperty;
        public static readonly DependencyProperty TextVisibilityProperty;
        public static readonly DependencyProperty IsMouseClickVisibleProperty;
        #endregion

        #region Constructors

        static RoundButton()
        {
            // Makes WPF look up the default style keyed by RoundButton in the theme resources
            // instead of using Button's style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(RoundButton),
                new FrameworkPropertyMetadata(typeof(RoundButton)));

            // The properties are registered here rather than in field initializers. All four are
            // assigned before any instance exists, since the static constructor runs first.
            ImageTemplateProperty = DependencyProperty.Register(
                nameof(ImageTemplate),
                typeof(ControlTemplate),
                typeof(RoundButton), new UIPropertyMetadata(null));

            BorderPenProperty = DependencyProperty.Register(
                nameof(BorderPen),
                typeof(Pen),
                typeof(RoundButton), new UIPropertyMetadata(null));

            TextVisibilityProperty = DependencyProperty.Register(
                nameof(TextVisibility),
                typeof(Visibility),
                typeof(RoundButton), new UIPropertyMetadata(Visibility.Visible));

            IsMouseClickVisibleProperty = DependencyProperty.Register(
               nameof(IsMouseClickVisible),
               typeof(bool),
              typeof(RoundButton), new UIPropertyMetadata(true));
        }

        #endregion

        #region Properties

        public ControlTemplate ImageTemplate
        {
            get => (ControlTemplate)this.GetValue(ImageTemplateProperty);
            set => this.SetValue(ImageTemplateProperty, value);
        }

        public Pen BorderPen
        {
            get => (Pen)this.GetValue(BorderPenProperty);
            set => this.SetValue(BorderPenProperty, value);
        }

        public Visibility TextVisibility
        {
            get => (Visibility)this.GetValue(TextVisibilityProperty);
            set => this.SetValue(TextVisibilityProperty, value);
        }
        public bool IsMouseClickVisible
        {
            get => (bool)this.GetValue(IsMouseClickVisibleProperty);
            set => this.SetValue(IsMouseClickVisibleProperty, value);
        }
        #endregion

        #region Methods

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // The button evaluates CanExecute when Command changes, not when CommandParameter
            // does. The command is therefore detached and reattached so it is queried again with
            // the new parameter.
            if (Command != null && e.Property == CommandParameterProperty)
            {
                Binding commandBinding = BindingOperations.GetBinding(this, CommandProperty);
                if (commandBinding != null)
                {
                    // Assigning null replaces the binding with a local value, so the same Binding
                    // object is set again to restore it.
                    Command = null;
                    this.SetBinding(CommandProperty, commandBinding);
                }
                else
                {
                    // Without a binding, the local command is saved, cleared and then restored.
                    ICommand command = Command;
                    Command = null;
                    Command = command;
                }
            }
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));
            // When false, the base button press handling is skipped and the event stays unhandled,
            // so it keeps bubbling to parent elements. Keyboard activation is unaffected, because
            // key handling is not overridden.
            if (IsMouseClickVisible)
            {
                base.OnMouseLeftButtonDown(e);
            }
            else
            {
                e.Handled = false;
            }
        }
        /// <summary>
        /// Same gate as the left button, applied to right-button presses.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));
            if (IsMouseClickVisible)
            {
                base.OnMouseRightButtonDown(e);
            }
            else
            {
                e.Handled = false;
            }
        }
        /// <summary>
        /// Same gate, applied to the generic mouse-down override.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));
            if (IsMouseClickVisible)
            {
                base.OnMouseDown(e);
            }
            else
            {
                e.Handled = false;
            }
        }
        #endregion
    }
}
