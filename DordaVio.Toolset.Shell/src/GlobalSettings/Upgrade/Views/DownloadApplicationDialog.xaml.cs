namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade.Views
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Interop;

    /// <summary>
    ///   Interaction logic for DownloadApplicationDialog.xaml
    /// </summary>
    public partial class DownloadApplicationDialog : Window
    {
        /// <summary>
        /// GWL_STYLE
        /// </summary>
        private const int GWL_STYLE = -16;

        /// <summary>
        /// WS_SYSMENU
        /// </summary>
        private const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// GetWindowLong
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// SetWindowLong
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="nIndex"></param>
        /// <param name="dwNewLong"></param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// DownloadApplicationDialog
        /// </summary>
        public DownloadApplicationDialog()
        {
            // The system menu can only be removed once a window handle exists, so the change waits
            // for Loaded.
            InitializeComponent();
            Loaded += DownloadApplicationDialog_Loaded;
        }

        /// <summary>
        /// DownloadApplicationDialog_Loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DownloadApplicationDialog_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Clearing WS_SYSMENU removes the title bar's close button and system menu, so the
            // user cannot close the dialog from there while the download runs.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }
    }
}
