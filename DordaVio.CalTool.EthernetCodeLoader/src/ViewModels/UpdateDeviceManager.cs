using DordaVio.CalTool.EthernetCodeLoader.CodePackage;
using DordaVio.CalTool.EthernetCodeLoader.Device;
using System;

namespace DordaVio.CalTool.EthernetCodeLoader.ViewModels
{
    /// <summary>
    /// Manager for creating the view model and view for updating device firmware
    /// </summary>
    class UpdateDeviceManager
    {
        /// <summary>
        /// The view model used to create the display 
        /// </summary>
        private UpdateDeviceFirmwareViewModel m_updateDeviceFirmwareViewModel;

        /// <summary>
        /// Main window to display the view model
        /// </summary>
        private MainWindow m_mainWindow;

        /// <summary>
        /// Event fired when the view model closes
        /// </summary>
        public event EventHandler OnClosed;

        /// <summary>
        /// Opens a modal dialog for the given device and returns only after that window closes. The
        /// view model and window are kept in fields, so each call replaces the previous pair.
        /// </summary>
        public void ShowUpdateFirmwareWindow(EthernetDevice device,
                                             CodePackageCache codePackageCache)
        {
            // Create the view model that will hold the device and handle all processing/commands for the device client
            m_updateDeviceFirmwareViewModel = new UpdateDeviceFirmwareViewModel(device, codePackageCache);
            // Subscribe before the window is shown, because ShowDialog blocks and a close raised
            // during the dialog must already reach this manager.
            m_updateDeviceFirmwareViewModel.Close += m_updateDeviceFirmwareViewModel_Close;

            // Create the window to display the device info and manager client communications
            m_mainWindow = new MainWindow();
            // The window binds to the view model through DataContext, so it must be set before
            // ShowDialog for the first layout to see the device.
            m_mainWindow.DataContext = m_updateDeviceFirmwareViewModel;
            m_mainWindow.ShowDialog();
        }

        /// <summary>
        /// View model closed, stop listening and notify listeners
        /// </summary>
        private void m_updateDeviceFirmwareViewModel_Close(object sender, 
                                                           EventArgs e)
        {
            // Unsubscribing stops the view model from holding a reference back to this manager
            // after it closes.
            m_updateDeviceFirmwareViewModel.Close -= m_updateDeviceFirmwareViewModel_Close;
            // The original event args are passed on unchanged to listeners.
            OnClosed?.Invoke(this, e);
        }
    }
}
