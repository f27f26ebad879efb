using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// This enum defines an emnumeration of all the possible states 
    /// that a <see cref="IServicePerformComparisonOnSetupTuple"/> object 
    /// can aid in determining setup send status.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(SetupsResources))]
    public enum SetupSendStatus
    {
        /// <summary>
        /// There is no active device.
        /// </summary>
        NoActiveDevice = 0,

        /// <summary>
        /// The active device is of tye telemetry device.
        /// </summary>
        ActiveDeviceIsTelemetryDevice = 1,

        /// <summary>
        /// The naming of the setup file does not match the device it should be running on.
        /// </summary>
        MetafileNameMismatch = 2,

        /// <summary>
        /// The device metafile version (automatically established on read from file, 
        /// editable by the manufaturers) is too low for the requirement of the setup metafile version.
        /// </summary>
        DeviceMetafileVersionTooLow = 3,

        /// <summary>
        /// The metafile version of the setup (editable by the manufacturers only - default 0) is too low for the requirements to communicate
        /// with the device (an operation that is understood and hance can be subject to ongoing versioning).
        /// </summary>
        SetupMetafileVersionTooLow = 4,

        /// <summary>
        /// There are validation errors.
        /// </summary>
        ValidationErrors = 5,

        /// <summary>
        /// The device is disconnected.
        /// </summary>
        DeviceDisconnected = 6,

        /// <summary>
        /// The device is initializing or business
        /// </summary>
        DeviceInitializingOrBusy = 7,

        /// <summary>
        /// The device is busy setting from another pc
        /// </summary>
        DeviceSending = 8,

        /// <summary>
        /// The device is checking the datasets
        /// </summary>
        DeviceCheckingDataSets = 9,

        /// <summary>
        /// Error from device
        /// </summary>
        DeviceError = 10,

        /// <summary>
        /// Device is not supported
        /// </summary>
        DeviceNotSupported = 11,

        /// <summary>
        /// Unlocked Setups are equal, all is fine
        /// </summary>
        ReadySetupsEqual = 12,

        /// <summary>
        /// Unlocked Setups are not equal, the differences should be shown and sent
        /// </summary>
        ReadySetupsNotEqual = 13,

        /// <summary>
        /// variant mismatch, the variants are not equal, the user will need to decide which one is right or wong
        /// </summary>
        VariantMismatch = 14,

        /// <summary>
        /// variant mismatch, the device doesn't have the license for the current variant, 
        /// the user will need to change the setups variant to match the device
        /// </summary>
        VariantMismatchCanOnlyChangeSetupToMatchDevice = 15,

        /// <summary>
        /// variant mismatch, the device doesn't have the license for the current variant, 
        /// the user will need to change the setups variant to match the device
        /// </summary>
        VariantMismatchDeviceNotLicensedForVariant = 16,

        /// <summary>
        /// variant mismatch, the device doesn't have variants, 
        /// the user will need to change the setups variant to match the device
        /// </summary>
        VariantMismatchDeviceDoesNotSupportVariants = 17,

        /// <summary>
        /// license required to send unlocked setup
        /// </summary>
        LicenseRequiredToSendUnlockedSetup = 18,

        /// <summary>
        /// Device is offloading data
        /// </summary>
        DeviceOffloading = 19,

        /// <summary>
        /// Device is updating firmware
        /// </summary>
        DeviceFirmwareUpdating = 20,

        /// <summary>
        /// device unavailable
        /// </summary>
        DeviceUnavailable = 21
    }
}
