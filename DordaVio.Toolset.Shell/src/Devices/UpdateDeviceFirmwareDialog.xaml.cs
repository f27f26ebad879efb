using DordaVio.Toolset.Controls;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Interaction logic for UpdateDeviceFirmwareDialog.xaml
    /// </summary>
    public partial class UpdateDeviceFirmwareDialog : Window
    {
        private const string s_updateFirmwareWindowName = "UpdateFirmware";

        /// <summary>
        /// Creates a new <see cref="UpdateDeviceFirmwareDialog"/> object.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors",
            Justification = "Design by pattern, in this case deferring constructon to derived class.")]
        public UpdateDeviceFirmwareDialog()
        {
            InitializeComponent();
            Title = s_updateFirmwareWindowName;
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Base class validates the argument.")]
        protected override void OnClosing(CancelEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            // Closing is blocked only while the data context is an UpdateDeviceFirmwareViewModel
            // whose AllowClose is false; any other data context lets the window close.
            if (DataContext is UpdateDeviceFirmwareViewModel viewModel)
            {
                if (!viewModel.AllowClose)
                {
                    // Cancelling here also stops the Cancel button and the title-bar close, since
                    // both go through OnClosing.
                    e.Cancel = true;
                }
            }

            // The base handler runs after the flag is set so that Closing subscribers see the
            // cancelled state.
            base.OnClosing(e);
        }

        /// <summary>
        /// Handle the cancel button and close the window.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The event arguments.</param>
        private void Cancel(object sender, RoutedEventArgs e)
        {
            // Close still passes through OnClosing, so this may do nothing while closing is
            // disallowed.
            Close();
        }
    }
}
