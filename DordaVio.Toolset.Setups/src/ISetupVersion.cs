namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface the provides information on Setup version.
    /// </summary>
    public interface ISetupVersion
    {
        /// <summary>
        /// Returns the setup version
        /// </summary>
        int Version { get; }
        
        /// <summary>
        /// Event generated on change of the version
        /// </summary>
        event System.EventHandler VersionChanged;

        /// <summary>
        /// Returns the manufacturer version
        /// </summary>
        int ManufacturerVersion { get; }
        
        /// <summary>
        /// Occurs when the manufacturer version changes value
        /// </summary>
        event System.EventHandler ManufacturerVersionChanged;

        /// <summary>
        /// Returns the setup changelog.
        /// </summary>
        DordaVio.Toolset.Setups.Changelog.ISetupChangelog Changelog { get; }
        
        /// <summary>
        /// Increment value in the version property
        /// </summary>
        void IncrementVersion();

        /// <summary>
        /// Increment value in the manufacturer version property
        /// </summary>
        void IncrementManufacturerVersion();
    }
}
