namespace DordaVio.Toolset.Branding
{
    using System;
    using System.IO;
    using DordaVio.Toolset.Shell;

    /// <summary>
    /// Loads the branding (logos, colours and names of the manufacturer the Toolset is delivered for): the resource
    /// dictionaries of the Branding folder beside the program. It runs in the main application domain and, through
    /// the metadata cache, in each metadata application domain.
    /// </summary>
    public static class BrandingLoader
    {
        /// <summary>
        /// The folder, beside the program, that holds the branding dictionaries.
        /// </summary>
        public const string BrandingFolderName = "Branding";

        public static void LoadBranding()
        {
            ResourcesLoader.LoadDictionaries(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BrandingFolderName));
        }
    }
}
