namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade.DeviceUpdates
{
    using System.Collections.ObjectModel;
    using System.Windows.Markup;

    /// <summary>
    ///    Updates
    /// </summary>
    [ContentProperty("UpdateCollections")]
    public class Updates
    {
        /// <summary>
        ///    UpdateCollections
        /// </summary>
        public Collection<UpdateCollection> UpdateCollections { get; set; } = new Collection<UpdateCollection>();
    }
}
