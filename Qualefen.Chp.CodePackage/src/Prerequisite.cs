using System;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Specifies a pre-requisite for a <see cref="CodeFile" />.
    /// </summary>
    public class Prerequisite
    {
        /// <summary>
        /// Gets the filename of the associated <see cref="CodeFile" />
        /// </summary>
        public string CodeFileName { get; private set; }

        /// <summary>
        /// Gets the minimum version of the CodeFile
        /// </summary>
        public System.Version MinVersion { get; private set; }

        /// <summary>
        /// Gets the maximum version of the CodeFile
        /// </summary>
        public System.Version MaxVersion { get; private set; }

        /// <summary>
        /// Create an immutable Prerequisite object
        /// </summary>
        /// <param name="codeFileName"><see cref="CodeFileName" /></param>
        /// <param name="minVersion"><see cref="MinVersion" /></param>
        /// <param name="maxVersion"><see cref="MaxVersion" /></param>
        public Prerequisite(string codeFileName, System.Version minVersion, System.Version maxVersion)
        {
            // Min and max are stored as given; nothing here checks that min is not greater than
            // max.
            CodeFileName = codeFileName;
            MinVersion = minVersion;
            MaxVersion = maxVersion;
        }
    }
}
