/*
 * Status window whose close requests are cancelled while its UpdateDeviceFirmwareStatusViewModel
 * reports AllowClose as false; unlike MainWindow, it does not dispose the view model on close.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DordaVio.CalTool.EthernetCodeLoader.ViewModels;

namespace DordaVio.CalTool.EthernetCodeLoader.Views
{
    /// <summary>
    /// Interaction logic for UpdateDeviceFirmwareStatusView.xaml
    /// </summary>
    public partial class UpdateDeviceFirmwareStatusView : Window
    {
        public UpdateDeviceFirmwareStatusView()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            // propagate to view-model
            if (DataContext is UpdateDeviceFirmwareStatusViewModel vm)
            {
                // A DataContext of any other type, or null, never blocks closing.
                if (!vm.AllowClose)
                {
                    e.Cancel = true;
                }
            }

            base.OnClosing(e);
        }
    }
}
