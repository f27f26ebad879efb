using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Interaction logic for AuxiliaryDeviceItemControl.xaml
    /// </summary>
    public partial class AuxiliaryDeviceItemControl : UserControl
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public AuxiliaryDeviceItemControl()
        {
            // Initialize the component
            InitializeComponent();
        }

        #endregion

    }

}
