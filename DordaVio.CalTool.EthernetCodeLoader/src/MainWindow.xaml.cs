using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DordaVio.CalTool.EthernetCodeLoader.ViewModels;
using DordaVio.CalTool.EthernetCodeLoader.Views;

namespace DordaVio.CalTool.EthernetCodeLoader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the code loader main window which is displayed simply to handle the warning disclaimer.
    /// </para>
    /// </remarks>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            // Closing is cancelled while the view model disallows it. Once it is allowed, the view
            // model is disposed here before the base class closes the window. This applies only
            // when the DataContext is an UpdateDeviceFirmwareViewModel.
            if (DataContext is UpdateDeviceFirmwareViewModel vm)
            {
                if (!vm.AllowClose)
                {
                    e.Cancel = true;
                }
                else
                {
                    vm.Dispose();
                }
            }

            base.OnClosing(e);
        }
    }
}
