/*
 * Exposes the update manufacturer string, read once from the UpdatesManufacturer application
 * setting, URL-encoded and cached in a static field for the rest of the process.
 */
namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    using System.Web;

    /// <summary>
    ///    UpdateSettings
    /// </summary>
    internal sealed class UpdateSettings
    {
        /// <summary>
        ///    s_supportManufacturer
        /// </summary>
        private const string s_supportManufacturer = "Support";

        /// <summary>
        ///    Manufacturer
        /// </summary>
        public static string Manufacturer
        {
            get
            {
                if (s_manufacturer == null)
                {
                    string manufacturer =
                        HttpUtility.UrlEncode(Shell.Properties.Settings.Default.UpdatesManufacturer) ?? string.Empty;

                    // When the domain check is false, the encoded setting is used after stripping
                    // leading '!' characters; on the domain, a value starting with '!' is handled
                    // the same way and any other value is replaced by "Support", so "!X" gives "X"
                    // while "X" gives "Support".
                    if (!QualefenDomain.IsOnQualefenDomain || manufacturer.StartsWith("!"))
                    {
                        s_manufacturer = manufacturer.TrimStart('!');
                    }
                    else
                    {
                        s_manufacturer = s_supportManufacturer;
                    }
                }

                return s_manufacturer;
            }
        }

        /// <summary>
        ///    UpdateSettings
        /// </summary>
        public UpdateSettings()
        {
            // Non optimizable constructor needed for coverage
        }

        /// <summary>
        ///    s_manufacturer
        /// </summary>
        private static string s_manufacturer;
    }
}
