namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Windows;
    using Controls;
    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Interaction logic for AutoChangeVariantWindow.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "USed to implement base 'UpdateCanExecute'.")]
    public partial class AutoChangeVariantWindow : Window
    {
        public AutoChangeVariantWindow(string deviceName, string deviceVariant, Version deviceVariantVersion, string setupVariant, Version setupVariantVersion, OuterSetupViewModel setupPackageVM, bool allowDeviceVariantChange)
        {
            this.InitializeComponent();

            // Check if use device variant is allowed 
            var canUseDeviceVariant = SetupPackageExtensions.CanChangeVariant(setupPackageVM.FilePath, null, deviceName, setupVariant, deviceVariant, setupVariantVersion, deviceVariantVersion);
            // Choosing the device variant is offered only when the setup may be changed from its
            // variant to the device's.
            this.useDeviceVariant.IsEnabled = canUseDeviceVariant;

            // Check if use setup variant is allowed (based on the flag allowDeviceVariantChange)
            this.useSetupVariant.IsEnabled = allowDeviceVariantChange;
            
            // Set the variant that to be upgrade or downgrade to based on setupVariant and deviceVariant info
            var setupVariantFullName = VariantPackage.GetFullVariantName(deviceName, setupVariant, setupVariantVersion);
            var deviceVariantFullName = VariantPackage.GetFullVariantName(deviceName, deviceVariant, deviceVariantVersion);

            // Show different different description text. If either setup variant or device variant is allow to change, show the condition for it
            // Otherwise show the 'no variant' text
            string descriptionContent;
            // The prompt explains the needed change when at least one button is enabled; otherwise
            // the no-variant text is shown with both names.
            if (canUseDeviceVariant || allowDeviceVariantChange)
            {
                descriptionContent = string.Format(CultureInfo.CurrentCulture, SetupResources.VariantChangeNeededBeforeSendPrompt, setupVariantFullName, deviceVariantFullName);
            } 
            else
            {
                descriptionContent = string.Format(CultureInfo.CurrentCulture, SetupResources.NoVariant, setupVariantFullName, deviceVariantFullName);
            }

            this.description.Text = descriptionContent;
        }

        public AutoChangeVariantResult Result { get; private set; }
        
        private void useDeviceVariant_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult already closes a dialog opened with ShowDialog; Close covers
            // the case where the window was shown non-modally.
            this.DialogResult = true;
            this.Result = AutoChangeVariantResult.UseDeviceVariant;
            this.Close();
        }

        private void useSetupVariant_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Result = AutoChangeVariantResult.UseSetupVariant;
            this.Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is left unset, so ShowDialog returns false, and callers can also read
            // Cancel from Result.
            this.Result = AutoChangeVariantResult.Cancel;
            this.Close();
        }
    }
}
