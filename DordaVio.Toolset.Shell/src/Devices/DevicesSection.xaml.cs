/*
 * Shows or hides the text on the device toolbar's round buttons depending on whether the master
 * view grid is wide enough. Both parts are captured from their Loaded events. The toolbar's
 * full-text width is measured once, and each grid resize repeats the same comparison.
 */
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// This control provides a page that allows users to access the controls and 
    /// applications that are associated with hardware actions.
    /// </summary>
    public partial class DevicesSection : UserControl
    {
        #region Fields

        private Grid m_masterViewGrid;
        private StackPanel m_deviceToolbar;
        /// <summary>
        /// Total width of the buttons with their text shown, including horizontal margin and
        /// padding; zero means not yet measured.
        /// </summary>
        private double m_maximumToolbarWidth;

        #endregion //Fields

        #region Constructors

        /// <summary>
        /// Default constructor. Loads the Xaml for the section.
        /// </summary>
        public DevicesSection() => InitializeComponent();

        #endregion Constructors

        #region Methods
        private void Part_MasterViewGrid_Loaded(object sender, RoutedEventArgs e)
        {
            m_masterViewGrid = (Grid)sender;
            m_masterViewGrid.SizeChanged += m_masterViewGrid_SizeChanged;
        }

        private void Part_DeviceButtonsToolbarLoaded(object sender, RoutedEventArgs e)
        {
            m_deviceToolbar = (StackPanel)sender;
            // Measures only on the first load, so a reloaded toolbar keeps the earlier total.
            if (m_maximumToolbarWidth == 0)
            {
                // Every child must be a RoundButton, because the foreach cast throws otherwise.
                foreach (DordaVio.Toolset.Controls.RoundButton b in m_deviceToolbar.Children)
                {
                    b.TextVisibility = Visibility.Visible;
                    // Forces layout so ActualWidth includes the now visible text.
                    b.UpdateLayout();

                    m_maximumToolbarWidth += b.ActualWidth + 
                        b.Margin.Left + b.Margin.Right +
                        b.Padding.Left + b.Padding.Right;

                }
            }
            UpdateButtonTextVisibility();
        }

        private void m_masterViewGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateButtonTextVisibility();
        }
        private void UpdateButtonTextVisibility()
        {
            // For example, three buttons 80 wide with 4+4 margin and 6+6 padding give 300, so a
            // 300-wide grid collapses the text and a 301-wide grid shows it.
            if (m_masterViewGrid.ActualWidth <= m_maximumToolbarWidth)
            {
                foreach (DordaVio.Toolset.Controls.RoundButton c in m_deviceToolbar.Children)
                {
                    c.TextVisibility = Visibility.Collapsed;
                }
            }
            else
            {
                foreach (DordaVio.Toolset.Controls.RoundButton c in m_deviceToolbar.Children)
                {
                    c.TextVisibility = Visibility.Visible;
                }
            }
        }
        #endregion Methods
    }
}
