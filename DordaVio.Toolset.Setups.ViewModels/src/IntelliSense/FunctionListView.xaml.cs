/*
 * A user control that turns a comma-separated string of function names into FunctionButton
 * elements inside its wrap panel. The buttons are rebuilt by the Functions change callback and
 * again when the DataContext changes, because each button's command comes from the EquationControl
 * expected as data context. The root element is bound to the control itself so the XAML can reach
 * Header and Functions.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;


#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public partial class FunctionListView : UserControl
    {
        public FunctionListView()
        {
            InitializeComponent();
                
            root.DataContext = this;
            DataContextChanged += this.FunctionListView_DataContextChanged;
        }

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public string Functions 
        {
            get { return (string)GetValue(FunctionsProperty); }
            set { SetValue(FunctionsProperty, value); }
        }
        

        private void FunctionListView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
                UpdateButtons(Functions);
            
        }

        private static void OnFunctionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FunctionListView)d).OnFunctionsChanged(e);
        }

        private void OnFunctionsChanged(DependencyPropertyChangedEventArgs e)
        {
                UpdateButtons((String)e.NewValue);
            
        }

        private void UpdateButtons(string functions)
        {
            wrapPanel.Children.Clear();
            // The panel is cleared first, so a null data context or an empty list leaves it empty.
            // A data context of a type other than EquationControl throws on the cast.
            if (DataContext != null && !String.IsNullOrEmpty(functions))
            {
                 var data = (EquationControl) DataContext;

                 // Each entry becomes one button with its whitespace trimmed, so "sin, cos" yields
                 // "sin" and "cos". An empty entry, as in "a,,b", still produces a button with an
                 // empty parameter.
                 foreach (var function in functions.Split(new[] { ',' }))
                 {
                    var button = new FunctionButton()
                        {
                            CommandParameter = function.Trim(),
                            Command = data.InsertFunctionCommand
                        };
                    wrapPanel.Children.Add(button);
                 }
            }            
        }

        private static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(String), typeof(FunctionListView), new PropertyMetadata(null));
        private static readonly DependencyProperty FunctionsProperty = DependencyProperty.Register("Functions", typeof(String), typeof(FunctionListView), new PropertyMetadata(null, OnFunctionsChanged));
    }
}
