namespace DordaVio.Toolset.Shell
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Diagnostics;

    using Xceed.Wpf.AvalonDock.Layout;

    /// <summary>
    /// Interaction logic for MainWindow.xaml.
    /// </summary>
    public partial class MainWindow
    {
        private const string s_source = "Lorlaria Toolset UI";

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            Log.Add(Severity.Info, s_source, "Creating UI");
            InitializeComponent();
            RenderModeManager.AttachToWindow(this);

            DataContextChanged += (sender, args) => Log.Add(Severity.Debug, s_source, "UI DataContext changed");

            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;

            RestoreWindowPosition();
        }

        /// <summary>
        /// Restores the positon and size of the window.
        /// </summary>
        private void RestoreWindowPosition()
        {
            // The saved size and location are only trusted after a previous close has set
            // HaveSavedWindowLocation.
            if (Properties.Settings.Default.HaveSavedWindowLocation)
            {
                // Sanity check the remembered window location, don't want to show it somewhere out of sight if somebody changed their display settings after a reboot.
                Size size = Properties.Settings.Default.WindowSize;
                // A saved size larger than the current virtual screen in either direction is
                // dropped, and the XAML default size is kept.
                if ((size.Height <= SystemParameters.VirtualScreenHeight) && (size.Width <= SystemParameters.VirtualScreenWidth))
                {
                    Width = size.Width;
                    Height = size.Height;
                }

                Point location = Properties.Settings.Default.WindowLocation;
                // The window counts as off screen when it lies wholly left of or above the virtual
                // screen, or begins at or past its right or bottom edge. For example, with a
                // screen 0..1920 wide and width 800, any X of -800 or less, or 1920 or more, falls
                // back to centring.
                if (((location.X <= (SystemParameters.VirtualScreenLeft - size.Width))
                     || (location.Y <= (SystemParameters.VirtualScreenTop - size.Height)))
                    || (((SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth) <= location.X)
                        || ((SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight) <= location.Y)))
                {
                    // Allow the default window startup location (centre screen) to be used.
                    Log.Add(Severity.Debug, s_source, "UI Overriding saved location");
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;

                    WindowState state = Properties.Settings.Default.WindowState;
                    Left = location.X;
                    Top = location.Y;
                    // The state is applied once the native window exists, so a maximised window
                    // restores over the saved normal bounds.
                    SourceInitialized += (sender, e) => WindowState = state;
                }
            }
            else
            {
                // First time use of Toolset so put it in the centre.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// Stays false until Loaded, so the layout changes made while the window is built never
        /// overwrite the saved placement.
        /// </summary>
        private bool m_isLoaded;

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs again on Loaded, so the size and position checks are applied a second time
            // after layout.
            RestoreWindowPosition();

            Log.Add(Severity.Debug, s_source, $"UI coordinates (Top:{Top:F2} Left:{Left:F2} Height:{Height:F2} Width:{Width:F2})");

            Log.Add(Severity.Debug, s_source, $"UI startup location: {WindowStartupLocation}");

            m_isLoaded = true;
            Log.Add(Severity.Info, s_source, "UI Loaded");
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Only the flag is set here; location, size and state were already stored as they
            // changed, and this Save writes them all.
            Properties.Settings.Default.HaveSavedWindowLocation = true;
            Properties.Settings.Default.Save();
            Log.Add(Severity.Info, s_source, "UI Closed");
        }

        /// <summary>
        /// Overrides OnLocationChanged window event/>.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected override void OnLocationChanged(EventArgs e)
        {
            // This can be called multiple times as the initial window is initialized, call base first so home tab is visible.
            base.OnLocationChanged(e);

            // Remember the new location once the window is in its normal state.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                (Action)(() =>
                    {
                        // The check runs later at Background priority, after the change has
                        // settled, and skips maximised or minimised positions so the normal bounds
                        // are kept.
                        if (m_isLoaded && (WindowState == WindowState.Normal))
                        {
                            var newLocation = new Point(Left, Top);

                            Properties.Settings.Default.WindowLocation = newLocation;
                        }
                    }));
        }

        /// <summary>
        /// Overrides OnRenderSizeChanged window event/>.
        /// </summary>
        /// <param name="sizeInfo">Information about the window size.</param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Only a normal window's size is kept, so closing while maximised still restores the
            // earlier normal size.
            if (m_isLoaded && (WindowState == WindowState.Normal))
            {
                Properties.Settings.Default.WindowSize = RenderSize;
            }
        }

        /// <summary>
        /// Overrides OnStateChanged window event/>.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            if (m_isLoaded)
            {
                // A minimised state is stored as Normal, so the next start never opens minimised.
                Properties.Settings.Default.WindowState = (WindowState != WindowState.Minimized) ? WindowState : WindowState.Normal;
            }
        }

        #region TabItemFocusFix

        /// <summary>
        /// Event handler that attempts to fix the focus scope will always get reset to the default tab.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The mouse button event arguments.</param>
        private void TabItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var tab = sender as TabItem;

            if (tab != null)
            {
                var focusScope = FocusManager.GetFocusScope(this);

                if (focusScope != null)
                {
                    // Focus moves to the window before the tab takes the click, so the tab switch
                    // is not undone by the focus scope returning to its old element.
                    FocusManager.SetFocusedElement(focusScope, this);
                }
            }
        }

        #endregion
    }
}
