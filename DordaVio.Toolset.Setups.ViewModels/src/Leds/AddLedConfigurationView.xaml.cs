/*
 * Code-behind for the add-LED-configuration view. It keeps the data context as an
 * AddLedConfigurationViewModel whenever the context changes, and it runs the view model's add
 * command when an item is double-clicked.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.Leds
{
    /// <summary>
    /// Interaction logic for AddLedConfigurationView.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "AddLed")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public partial class AddLedConfigurationView : UserControl
    {
        public AddLedConfigurationView()
        {
            InitializeComponent();
            DataContextChanged += this.AddLedConfigurationView_DataContextChanged;
        }


        void AddLedConfigurationView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The cast throws if another type is set as data context. A null data context stores
            // null, which makes the double-click handler do nothing.
            m_viewModel = (AddLedConfigurationViewModel)DataContext;
        }

        private AddLedConfigurationViewModel m_viewModel;

        private void Template_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Add the configuration if a item was double clicked.
            if (m_viewModel != null)
                m_viewModel.AddConfigurationCommand.Execute(null);
        }

    }
}
