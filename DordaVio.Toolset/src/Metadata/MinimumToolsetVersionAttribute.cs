using System;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Specifies a minimum toolset version required to use with a dll metadata
    /// configuration.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MinimumToolsetVersionAttribute : Attribute
    {
        /// <summary>
        /// Majors below this value are rejected, so 2.0 is the lowest version that can be stated.
        /// </summary>
        private const int s_firstConfigurableToolsetMajorVersion = 2;

        /// <summary>
        /// Creates a new instance of the <see cref="MinimumToolsetVersionAttribute"/>
        /// with a specified major and minor version.
        /// </summary>
        /// <param name="major">The major version.</param>
        /// <param name="minor">The minor version.</param>
        public MinimumToolsetVersionAttribute(int major, int minor)
        {
            // For example, (1, 9) throws, while (2, 0) is accepted.
            if (major < s_firstConfigurableToolsetMajorVersion)
                throw new ArgumentOutOfRangeException(nameof(major));

            // Minor may be zero but not negative.
            if (minor < 0)
                throw new ArgumentOutOfRangeException(nameof(minor));

            Major = major;
            Minor = minor;
        }

        /// <summary>
        /// Gets the major version.
        /// </summary>
        public int Major { get; private set; }

        /// <summary>
        /// Gets the minor version.
        /// </summary>
        public int Minor { get; private set; }
    }
}
