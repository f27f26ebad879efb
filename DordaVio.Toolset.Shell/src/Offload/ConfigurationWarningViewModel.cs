/*
 * Builds a confirmation dialog for a removable storage device before configuration work overwrites
 * its settings. The constructor picks the title and warning text from two inputs: whether device
 * configurations are being loaded or files erased, and, when erasing, whether the parent already
 * holds device configurations. The dialog subscribes to the parent's SelectedDeviceChanged and
 * asks to close as soon as the selection moves off its device. Dispose removes that subscription.
 */
using System;
using DordaVio.Toolset.RemovableStorage.Manager;
using System.Globalization;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// A <see cref="DialogViewModel"/> which asks the user for confirmation before configuration operations
    /// which overwrite device settings.
    /// </summary>
    public sealed class ConfigurationWarningViewModel : DialogViewModel
    {
        /// <summary>
        /// Both parent and device must be non-null. The loadingDeviceConfigurations flag selects
        /// the read wording when true and the erase wording when false.
        /// </summary>
        public ConfigurationWarningViewModel(ConfigureRluViewModel parent, RemovableStorageDevice device, bool loadingDeviceConfigurations)
        {
            if (parent == null) { throw new ArgumentNullException("parent"); }
            if (device == null) { throw new ArgumentNullException("device"); }

            this.Parent = parent;
            this.Device = device;

            if (loadingDeviceConfigurations)
            {
                this.Title = string.Format(CultureInfo.CurrentCulture, RLUConfigurationResources.Title_ReadDeviceConfigurations, this.Device.DeviceInfo.DriveLetter);
                this.WarningMessage = string.Format(CultureInfo.CurrentCulture, RLUConfigurationResources.Warning_ConfigurationsReplaced, this.Device.DeviceInfo.DriveLetter);
            }
            else
            {
                this.Title = string.Format(CultureInfo.CurrentCulture, RLUConfigurationResources.Title_EraseFiles, this.Device.DeviceInfo.DriveLetter);

                // When erasing, the warning depends on whether the parent already has
                // configurations on the device.
                if (parent.HasExistingDeviceConfigurations)
                {
                    this.WarningMessage = string.Format(CultureInfo.CurrentCulture, RLUConfigurationResources.Warning_ConfigurationFilesErasedOutings, this.Device.DeviceInfo.DriveLetter);   
                }
                else
                {
                    this.WarningMessage = string.Format(CultureInfo.CurrentCulture, RLUConfigurationResources.Warning_ConfigurationFilesErasedNoOutings, this.Device.DeviceInfo.DriveLetter);
                }
            }
            
            // This subscription keeps the parent holding a reference to this dialog until Dispose
            // unsubscribes it.
            this.Parent.SelectedDeviceChanged += this.m_parent_SelectedDeviceChanged;
        }

        void m_parent_SelectedDeviceChanged(object sender, EventArgs e)
        {
            // Device is never null, so a selection that changes to another device or to none
            // closes the dialog.
            if (this.Parent.SelectedDevice != this.Device)
            {
                this.OnCloseRequest();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.Parent != null)
            {
                this.Parent.SelectedDeviceChanged -= this.m_parent_SelectedDeviceChanged;
            }
        }

        /// <summary>
        /// Gets the device.
        /// </summary>
        /// <value>The device.</value>
        public RemovableStorageDevice Device { get; private set; }

        /// <summary>
        /// Gets the parent.
        /// </summary>
        public ConfigureRluViewModel Parent { get; private set; }

        public string Title { get; private set; }

        /// <summary>
        /// Gets the warning message.
        /// </summary>
        /// <value>The warning message.</value>
        public string WarningMessage { get; private set; }

        /// <summary>
        /// Called when the user confirms the action.
        /// </summary>
        protected override void OnConfirmCommand()
        {
            // Confirming only requests close, the same result as the selected device changing.
            this.OnCloseRequest();
        }
    }
}
