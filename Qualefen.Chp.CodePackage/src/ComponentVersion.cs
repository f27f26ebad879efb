using System;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Version information for CHP Components when available
    /// </summary>
    public class ComponentVersion
    {
        /// <summary>
        /// Name of the CHP Component
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Version number of the CHP Component
        /// </summary>
        public System.Version Version { get; private set; }

        /// <summary>
        /// Description of the version number
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the regular expression to be used when matching audits to versions
        /// </summary>
        public string MatchPattern { get; private set; }

        /// <summary>
        /// Create new version information for a CHP Component
        /// </summary>
        /// <param name="name">Name of the CHP Component</param>
        /// <param name="version">version of the CHP Component</param>
        /// <param name="description">Description of the version number</param>
        /// <param name="matchPattern">The regular expression to be used when matching audits to versions</param>
        public ComponentVersion(string name, System.Version version, string description, string matchPattern)
        {
            // Immutable after construction; the private setters are only used here.
            Name = name;
            Version = version;
            Description = description;
            MatchPattern = matchPattern;
        }
    }
}
