using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset {
    /// <summary>
    /// A simple object holding the version number and description for an embedded application.
    /// </summary>
    public class ComponentVersion {
        /// <summary>
        /// Initializes a new instance of the ComponentVersion class with the specified name, version number and version description.
        /// </summary>
        /// <param name="name">The name of the component</param>
        /// <param name="version">The version number</param>
        /// <param name="description">A visible description of the version</param>
        /// <param name="matchPattern">An optional regular expression pattern that should be applied to allow for open ended descriptions</param>
        public ComponentVersion(string name, Version version, string description, string matchPattern) {
            // No argument is checked here; a payload built from this object rejects only an empty
            // Description, so Name, Version and MatchPattern may be null.
            Name = name;
            // A null Version makes ExistsOnDevice compare Descriptions or MatchPattern instead of
            // version numbers, whenever the device also reports no version.
            Version = version;
            Description = description;
            // When set, this pattern replaces the Description prefix rule in ExistsOnDevice, so
            // Description is then used only in log text.
            MatchPattern = matchPattern;
        }
        /// <summary>
        /// Gets the name of the component.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Gets the version number.
        /// </summary>
        public Version Version { get; private set; }
        /// <summary>
        /// Gets a visible version description. This value is unvalidated and should not be trusted.
        /// </summary>
        public string Description { get; private set; }
        /// <summary>
        /// Gets a regular expression pattern that will be applied to the version name if one is specified.
        /// </summary>
        public string MatchPattern { get; private set; }
    }
}
