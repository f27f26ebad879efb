/*
 * Gives a Freezable a data context to bind against, with no visual tree of its own, by adding
 * itself as an owner of the framework DataContext property and binding that property to the
 * current data context.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DordaVio.Toolset.Setups.ViewModels {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class DataContextSpy : Freezable {
        public static readonly DependencyProperty DataContextProperty
            = FrameworkElement.DataContextProperty.AddOwner(typeof(DataContextSpy));

        public DataContextSpy() {
            // A Binding with no path or source resolves to the data context itself, so this
            // property follows whatever context the spy inherits; CreateInstanceCore returns a new
            // spy, so each clone sets up the same binding.
            BindingOperations.SetBinding(this, DataContextProperty, new Binding());
        }
        public object DataContext {
            get { return GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }
        protected override Freezable CreateInstanceCore() {
            return new DataContextSpy();
        }
    }
}
