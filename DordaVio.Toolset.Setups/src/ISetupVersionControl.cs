using System.Collections.Generic;
using System.IO;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface that provides access to the setup version control functionality.
    /// </summary>
    public interface ISetupVersionControl
    {
        /// <summary>
        /// Checks if there is any version history saved for a setup
        /// </summary>
        /// <param name="setupName">setup name</param>
        /// <returns>true or false</returns>
        bool AnyVersionHistory(string setupName);

        /// <summary>
        /// Deletes the zip from file given its manufacturer version and version
        /// </summary>
        /// <param name="setupName">name of the setup file</param>
        /// <param name="manufacturerVersion">manufacturer version</param>
        /// <param name="version">version</param>
        void DeleteVersion(string setupName, int manufacturerVersion, int version);

        /// <summary>
        /// Deletes the version history of a given setup file
        /// </summary>
        /// <param name="setupName">setup file name</param>
        void DeleteVersionHistory(string setupName);

        /// <summary>
        /// Returns the stored versions of a setup.
        /// </summary>
        /// <param name="setupName">setup name</param>
        /// <returns>The stored setup versions</returns>
        IEnumerable<string> GetStoredSetupVersions(string setupName);

        /// <summary>
        /// Gets the extended properties of a setup.
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>An object that can be used to get the extended properties</returns>
        IExtendedProperties GetVersion(string fileName);

        /// <summary>
        /// Version object tracking unsaved changes, lock state and licence match, so version
        /// increments can depend on them.
        /// </summary>
        ISetupVersion GetVersion (string fileName,
                                            IUnsavedChanges unsavedChanges,
                                            bool isLocked,
                                            bool protectionCodeMatchesLicense);

        /// <summary>
        /// Changelog stored for the named setup file.
        /// </summary>
        Changelog.ISetupChangelog GetChangelog(string fileName);

        /// <summary>
        /// Rename an existing setup and its version history to a new name
        /// </summary>
        /// <param name="setupName">old setup name</param>
        /// <param name="newSetupName">new name</param>
        void Rename(string setupName, string newSetupName);

        /// <summary>
        /// Resets the version of the setup file as it had been produced on the manufacturer
        /// computers. Involves reset of the manufacturer version to 1 and the version to 0.
        /// </summary>
        /// <param name="fileName">setup file name</param>
        void ResetVersion(string fileName);

        /// <summary>
        /// Save a copy of a setup elsewhere leaving the current setup unchanged (therefore, this has no impact on version or changelog numbers. Versions are not copied).
        /// </summary>
        /// <param name="setupFilePath">file path to the setup that is to be saved as</param>
        /// <param name="newSetupFilePath">the new file name to be saved as</param>
        void SaveAs(string setupFilePath, string newSetupFilePath);

        /// <summary>
        /// Save the setup to a version control directory
        /// </summary>
        /// <param name="setupFilePath">setup file path</param>
        /// <param name="manufacturerVersion">manufacturer version</param>
        /// <param name="version">version</param>
        void SaveVersion(string setupFilePath, int manufacturerVersion, int version);

        /// <summary>
        /// Deletes the version history, returning false instead of throwing when deletion fails.
        /// </summary>
        bool TryDeleteVersionHistory(string setupFilePath);

        /// <summary>
        /// Copies a setup version file to the area where the setup is stored
        /// </summary>
        /// <param name="setupName">file path to the setup that is to be restored</param>
        /// <param name="filePath">The path to the zip file that is to be restored</param>
        bool TryRestore(string setupName, string filePath);

        /// <summary>
        /// Copies a setup version file of a given version to the area where the setup is stored
        /// </summary>
        /// <param name="setupName">file path to the setup that is to be restored</param>
        /// <param name="filePath">The path to the zip file that is to be restored</param>
        bool TryRestore(string setupName, string filePath, int manufacturerVersion, int version);

        /// <summary>
        /// Checks for existance of a setup version history given its manufacturer version and version
        /// </summary>
        /// <param name="setupName">setup name</param>
        /// <param name="manufacturerVersion">manufacturer version</param>
        /// <param name="version">version</param>
        /// <returns>existence check</returns>
        bool VersionExists(string setupName, int manufacturerVersion, int version);
    }
}
