using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Utility class for platform operations.
    /// </summary>
    public static class Platform
    {
        //******************************************************************
        #region Methods

        /// <summary>
        /// Gets a value indicating whether this instance is Vista or later.
        /// </summary>
        /// <value><c>true</c> if this instance is vista or later; otherwise, <c>false</c>.</value>
        public static bool IsVistaOrLater
        {
            get
            {
                // The non-short-circuit operator evaluates every term; Minor >= 0 is always true,
                // so this means Win32NT with major version 6 or higher.
                return Environment.OSVersion.Version.Major >= 6 &
                    Environment.OSVersion.Version.Minor >= 0 &
                    Environment.OSVersion.Platform == PlatformID.Win32NT;
            }
        }

        #endregion Methods
    }
}
