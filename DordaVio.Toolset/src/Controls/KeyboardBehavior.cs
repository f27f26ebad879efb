/*
 * Attached flag that, once set to true through SetEscapeCancelsEdit on a Control, makes a plain
 * Escape key press re-read every data-bound dependency property of that control from its binding
 * source. This discards values typed but not yet pushed back to the source.
 */
namespace DordaVio.Toolset.Controls
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.ComponentModel;

    public static class KeyboardBehavior
    {
        #region Static Fields

        public static readonly DependencyProperty EscapeCancelsEditProperty = DependencyProperty.RegisterAttached(
            "EscapeCancelsEdit",
            typeof(bool),
            typeof(Control),
            new UIPropertyMetadata(false));

        #endregion

        #region Methods

        public static bool GetEscapeCancelsEdit(DependencyObject obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            return (bool)obj.GetValue(KeyboardBehavior.EscapeCancelsEditProperty);
        }

        public static void SetEscapeCancelsEdit(DependencyObject obj, bool value)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            obj.SetValue(KeyboardBehavior.EscapeCancelsEditProperty, value);

            // The cast needs a Control; any other DependencyObject throws InvalidCastException
            // after the value has already been stored.
            Control control = (Control)obj;

            // The handler is subscribed only here, not in a property-changed callback, so a value
            // written by SetValue directly hooks nothing. Each call with true adds one handler and
            // each call with false removes one.
            if (value == true)
            {
                control.KeyDown += KeyboardBehavior.control_KeyDown;
            }
            else
            {
                control.KeyDown -= KeyboardBehavior.control_KeyDown;
            }
        }

        private static void control_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                Control control = sender as Control;
                // Property descriptors are mapped to dependency properties, and only those with a
                // binding on this control are kept. UpdateTarget then copies each source value
                // back into the control. The key event is not marked handled.
                foreach (BindingExpressionBase binding in TypeDescriptor.GetProperties(control)
                    .Cast<PropertyDescriptor>()
                    .Select(prop => new { prop, dp = DependencyPropertyDescriptor.FromProperty(prop) })
                    .Where(a => a.dp != null && BindingOperations.IsDataBound(control, a.dp.DependencyProperty))
                    .Select((a) => BindingOperations.GetBindingExpressionBase(control, a.dp.DependencyProperty)))
                {
                    binding.UpdateTarget();
                }
            }
        }

        #endregion
    }
}
