/*
 * Exposes setup version history and per-file version data through one shared object that adds no
 * logic of its own. Every member passes its arguments unchanged to a static helper and returns its
 * result. Operations on a setup's stored versions go to SetupPackageVersionExtensions. Reading one
 * file's properties, version or changelog, and resetting its version, go to SetupPackage. The
 * object holds no state, so calls can come in any order.
 */
using DordaVio.Diagnostics;
using DordaVio.Toolset.Setups.Changelog;
using DordaVio.Toolset.Setups.Interfaces;
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Implementation for setup version control.
    /// </summary>
    public sealed class SetupVersionControl : ISetupVersionControl
    {
        /// <summary>
        /// The private constructor leaves Instance as the only way to get this object, and the
        /// property initializer creates it once.
        /// </summary>
        private SetupVersionControl() { }

        /// <summary>
        /// Gets the single instance of SetupVersionControl.
        /// </summary>
        public static ISetupVersionControl Instance { get; } = new SetupVersionControl();

        /// <inheritdoc />
        public bool AnyVersionHistory(string setupName)
        {
            return SetupPackageVersionExtensions.AnyVersionHistory(setupName);
        }

        /// <inheritdoc />
        public void DeleteVersion(string setupName, int manufacturerVersion, int version)
        {
            SetupPackageVersionExtensions.DeleteVersion(setupName, manufacturerVersion, version);
        }

        /// <inheritdoc />
        public void DeleteVersionHistory(string setupName)
        {
            SetupPackageVersionExtensions.DeleteVersionHistory(setupName);
        }

        /// <inheritdoc />
        public IEnumerable<string> GetStoredSetupVersions(string setupName)
        {
            return SetupPackageVersionExtensions.GetStoredSetupVersions(setupName);
        }

        /// <inheritdoc />
        public IExtendedProperties GetVersion(string fileName)
        {
            // This overload takes only a file name and returns extended properties, not an
            // ISetupVersion like the four-argument overload.
            return SetupPackage.GetExtendedProperties(fileName);
        }

        /// <inheritdoc />
        public ISetupVersion GetVersion(string fileName, IUnsavedChanges unsavedChanges, bool isLocked, bool protectionCodeMatchesLicense)
        {
            // The unsaved-changes object and both flags go to SetupPackage as given, with no
            // checks here.
            return SetupPackage.GetSetupVersion(fileName, unsavedChanges, isLocked, protectionCodeMatchesLicense);
        }

        /// <inheritdoc />
        public ISetupChangelog GetChangelog(string fileName)
        {
            return SetupPackage.GetChangelog(fileName);
        }

        /// <inheritdoc />
        public void Rename(string setupName, string newSetupName)
        {
            // Rename works on setup names, while SaveAs below works on full file paths.
            SetupPackageVersionExtensions.Rename(setupName, newSetupName);
        }

        /// <inheritdoc />
        public void ResetVersion(string fileName)
        {
            SetupPackage.ResetVersion(fileName);
        }

        /// <inheritdoc />
        public void SaveAs(string setupFilePath, string newSetupFilePath)
        {
            SetupPackageVersionExtensions.SaveAs(setupFilePath, newSetupFilePath);
        }

        /// <inheritdoc />
        public void SaveVersion(string setupFilePath, int manufacturerVersion, int version)
        {
            SetupPackageVersionExtensions.SaveVersion(setupFilePath, manufacturerVersion, version);
        }

        /// <inheritdoc />
        public bool TryDeleteVersionHistory(string setupFilePath)
        {
            // Unlike DeleteVersionHistory, this takes a file path and reports the outcome as a
            // bool instead of returning nothing.
            return SetupPackageVersionExtensions.TryDeleteVersionHistory(setupFilePath);
        }

        /// <inheritdoc />
        public bool TryRestore(string setupName, string filePath)
        {
            return SetupPackageVersionExtensions.TryRestore(setupName, filePath);
        }

        /// <inheritdoc />
        public bool TryRestore(string setupName, string filePath, int manufacturerVersion, int version)
        {
            // A stored version is identified by the manufacturerVersion and version pair, the same
            // pair that SaveVersion, DeleteVersion and VersionExists use.
            return SetupPackageVersionExtensions.TryRestore(setupName, filePath, manufacturerVersion, version);
        }

        /// <inheritdoc />
        public bool VersionExists(string setupName, int manufacturerVersion, int version)
        {
            return SetupPackageVersionExtensions.VersionExists(setupName, manufacturerVersion, version);
        }
    }
}
