using System;
using System.Collections.ObjectModel;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.FirmwareUpdate;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A device whose firmware the Toolset can update from a code package.
    /// </summary>
    public interface IFirmwareUpdateableDevice
    {
        /// <summary>
        /// Gets the firmware components of the device.
        /// </summary>
        ReadOnlyCollection<IDeviceComponent> Components { get; }

        /// <summary>
        /// Occurs when the <see cref="Components"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> ComponentsChanged;

        /// <summary>
        /// Gets a value indicating whether the firmware of the device can be updated now.
        /// </summary>
        bool CanUpdateFirmware { get; }

        /// <summary>
        /// Occurs when the <see cref="CanUpdateFirmware"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> CanUpdateFirmwareChanged;

        /// <summary>
        /// Determines whether a code package with the specified properties is compatible with the device.
        /// </summary>
        bool IsFirmwarePackageCompatible(ICodePackageProperties codePackageProperties);

        /// <summary>
        /// Starts updating the firmware of the device.
        /// </summary>
        void BeginFirmwareUpdate(UpdateFirmwareOperation updateFirmwareOperation);
    }
}
