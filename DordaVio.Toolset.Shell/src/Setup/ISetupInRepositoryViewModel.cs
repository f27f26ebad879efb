using System;
using System.Collections.Generic;
using DordaVio.Toolset.Shell.Setup.Tags;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A view model in a list view that represents basic setup information for a setup in the setup repository.
    /// </summary>
    public interface ISetupInRepositoryViewModel
    {
        /// <summary>
        /// The name of the setup
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The repository absolute file path to the setup.
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// The state of the setup.
        /// </summary>
        SetupInRepositoryState State { get; }

        /// <summary>
        /// A textual representation of the <see cref="State"/> property.
        /// This will almost always return a friendly name when the state is set.
        /// </summary>
        string StateText { get; }

        /// <summary>
        /// Gets the collection of setup tags.
        /// </summary>
        IReadOnlyDictionary<string, TagViewModel> Tags { get; }

        /// <summary>
        /// Is the setup currently opened?
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Is there an error preventing the setup from being opened?
        /// </summary>
        bool InError { get; }

        /// <summary>
        /// The name of the device
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// The customer-specific name of the device
        /// </summary>
        string DeviceDisplayName { get; }

        /// <summary>
        /// The version of the variant applied to the setup, null if no such variant is defined.
        /// </summary>
        string DeviceVariantVersion { get; }

        /// <summary>
        /// The version of the metadata that the setup is based off.
        /// </summary>
        Version MetadataVersion { get; }

        /// <summary>
        /// The name of the project
        /// </summary>
        string ProjectName { get; }

        /// <summary>
        /// The version of the device software.
        /// </summary>
        Version ModelVersion { get; }

        /// <summary>
        /// The text that is displayed for the device software version, 
        /// this may contain a custom friendly text if the setup is or 
        /// has previously been in error.
        /// </summary>
        string ModelVersionText { get; }

        /// <summary>
        /// A metadata update is available for this setup.
        /// </summary>
        bool IsMetadataUpdateAvailable { get; }

        /// <summary>
        /// A device software update is available for this setup.
        /// </summary>
        bool IsModelUpdateAvailable { get; }

        /// <summary>
        /// When the setup was last modified.
        /// </summary>
        DateTime LastModified { get; }

        /// <summary>
        /// The beginning of the week when the setup was last modified.
        /// </summary>
        DateTime LastModifiedWeek { get; }

        /// <summary>
        /// Does the device support the modules in the setup
        /// </summary>
        bool IsSupported { get; }

        /// <summary>
        /// Determines whether a setup has nothing in it. Ie when it's a new setup.
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// Does the device support locking?
        /// </summary>
        bool SupportsLocking { get; }

        /// <summary>
        /// When a setup is locked a number of operations cannot be performed upon it,
        /// including
        ///   1. Edits made to a setup.
        ///   2. A setup cannot be renamed.
        ///   3. A setup can not be deleted.
        /// </summary>
        bool IsLocked { get; }

        /// <summary>
        /// Whether the setup protection codes match the current device.
        /// </summary>
        bool ProtectionCodesMatch { get; }

        /// <summary>
        /// Determines whether the setup can change variant.
        /// </summary>
        bool CanChangeVariant { get; }

        /// <summary>
        /// Determines whether the setup have is a license for the variant.
        /// </summary>
        bool IsLicenseValid { get; }

        /// <summary>
        /// Displays a message to the user based on what state the license is in.
        /// </summary>
        string LicenseStatus { get; }

        /// <summary>
        /// Determines whether the setup has a variant applied.
        /// </summary>
        bool HasVariant { get; }

        /// <summary>
        /// Is the setup marked as a favorite?
        /// </summary>
        bool IsFavorite { get; }

        /// <summary>
        /// The version of the setup version that represents the manufacturer's set up.
        /// </summary>
        int ManufacturerVersion { get; }

        /// <summary>
        /// The version of the setup.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// Gets the changelog view model.
        /// </summary>
        IChangelogViewModel Changelog { get; }

        /// <summary>
        /// Determines whether the setup is an archived version.
        /// </summary>
        bool IsArchivedVersion { get; }

        /// <summary>
        /// Determines whether the setup is read only.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Mark a setup as a favorite.
        /// </summary>
        ParameterlessCommand MarkAsFavoriteCommand { get; }

        /// <summary>
        /// Lock the setup if supported.
        /// </summary>
        bool Lock();

        /// <summary>
        /// Unlock the setup if supported.
        /// </summary>
        void Unlock();

        /// <summary>
        /// Ignore updates for the current setup version's metadata
        /// </summary>
        void IgnoreCurrentMetadataUpdates();

        /// <summary>
        /// Ignore updates for all setup versions.
        /// </summary>
        void IgnoreAllMetadataUpdates();

        /// <summary>
        /// Ignore updates for the current setup version's device software
        /// </summary>
        void IgnoreCurrentModelUpdates();

        /// <summary>
        /// Ignore updates for all setup versions
        /// </summary>
        void IgnoreAllModelUpdates();

        /// <summary>
        /// Marks the list of tags as being associated with this setup.
        /// </summary>
        /// <param name="tags">The tags to apply to the setup.</param>
        void SetTags(IEnumerable<string> tags);
    }
}
