/*
 * A button that, whenever CommandParameter changes while a command is set, detaches and reattaches
 * its command so the button evaluates the command again with the new parameter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DordaVio.Toolset.Controls
{
    public class ButtonWithCommandBindingFix : Button
    {
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (Command != null && e.Property == CommandParameterProperty)
            {
                // A bound command is restored by re-applying its Binding, since assigning null
                // replaces the binding with a local value.
                Binding bind = BindingOperations.GetBinding(this, ButtonBase.CommandProperty);
                if (bind != null)
                {
                    Command = null;
                    SetBinding(ButtonBase.CommandProperty, bind);

                }
                else
                {
                    var command = Command;
                    Command = null;
                    Command = command;
                }
            }
        }
    }
}
