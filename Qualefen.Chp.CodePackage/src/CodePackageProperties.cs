using System;
using System.Collections.ObjectModel;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Properties for a Code Package in a format that can be used by the UI
    /// </summary>
    public class CodePackageProperties : ICodePackageProperties
    {
        /// <summary>
        /// Create a CodePackageProperties instance for use in the read-only UI
        /// </summary>
        /// <param name="title">Title of the code package</param>
        /// <param name="description">Description of the code package</param>
        /// <param name="minimumToolsetVersion">Minimum CHP version required to execute</param>
        /// <param name="metadataName">Name from the meta-data header</param>
        /// <param name="metadataVersion">Version as linked from the referenced .chplink</param>
        /// <param name="auxiliaryDevices">Compatible device names in addition to the single device defined in the metadata</param>
        public CodePackageProperties(string title, string description, System.Version minimumToolsetVersion, string metadataName, string metadataVersion, Collection<string> auxiliaryDevices)
        {
            // Plain value holder for the UI; every property is set only here.
            Title = title;
            Description = description;
            MinimumToolsetVersion = minimumToolsetVersion;

            // The metadata version is a 3 or 4-element system version string
            // e.g. "1.2.3" or "1.2.3.4"
            System.Version.TryParse(metadataVersion, out System.Version version);
            MetadataVersion = version;

            MetadataName = metadataName;
            // The collection is stored by reference, not copied, so later changes by the caller
            // show through.
            AuxiliaryDevices = auxiliaryDevices;
        }

        /// <summary>
        /// This is the title of the .chppack package, displayed to the user
        /// when importing a package.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Description of the .chppack displayed to the user. It should describe
        /// the .chppack content and include information about any associated that
        /// issue the package is resolving. This description is displayed to the
        /// user when importing a package.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// The minimum version of the chp backend tool required
        /// </summary>
        public System.Version MinimumToolsetVersion { get; private set; }

        /// <summary>
        /// List of device names of the compatible devices of the referenced
        /// metadata file.
        /// </summary>
        public Collection<string> AuxiliaryDevices { get; private set; }

        /// <summary>
        /// Name of the device of the reference metadata file
        /// </summary>
        public string MetadataName { get; }

        /// <summary>
        /// Version of the reference metadata file
        /// </summary>
        public System.Version MetadataVersion { get; }
    }
}
