using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups
{    
    /// <summary>
    /// Represents a module for a <see cref="Device"/>.
    /// </summary>
    public abstract class DeviceModule
    {
        /// <summary>
        /// Creates a new <see cref="SetupNode"/> representing this device module.
        /// </summary>
        /// <returns>Fresh <see cref="SetupNode"/> instance.</returns>
        public abstract SetupNode Create();

        /// <summary>
        /// Initializes an instance of the <see cref="DeviceModule"/> class.
        /// </summary>
        protected DeviceModule()
        {
            // Modules that never received a variant share one static empty collection, so
            // GetSettings always has a non-null collection to search.
            this.VariantSettings = s_emptySettings;
        }

        /// <summary>
        /// Gets or sets whether the device module is a favorite.
        /// </summary>
        /// <value><see langword="true"/> if module is favorite; otherwise, <see langword="false"/>.</value>
        public bool IsFavorite { get; set; }

        /// <summary>
        /// Gets or sets the display name of the module (or, <see langword="null"/> if not set).
        /// </summary>
        public string DisplayName { get; set; }
        
        /// <summary>
        /// Pushes data relevant to this <see cref="DeviceModule"/> into the specified variant stream.
        /// </summary>
        /// <param name="stream">The variant stream.</param>
        /// <param name="description">The variant being constructed.</param>
        /// <param name="info">State information for the device module.</param>
        public virtual void AddVariantData(Stream stream, Variant description, object info)
        {
            // Does nothing by default; a module with no variant data adds no bytes to the stream.
            ;
        }

        /// <summary>
        /// Decodes this module using data in the variant stream.
        /// </summary>
        /// <param name="stream">The variant stream.</param>
        /// <param name="info">State information for the device module.</param>
        public virtual bool DecodeVariantData(Stream stream, object info)
        {
            return false;
        }

        /// <summary>
        /// Gets or sets the variant settings.
        /// </summary>
        /// <value>The variant settings.</value>
        protected internal VariantSettingsCollection VariantSettings { get; internal set; }

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings to get.</typeparam>
        /// <returns>TSettings.</returns>
        protected TSettings GetSettings<TSettings>()
            where TSettings: VariantSettings, new()
        {
            // Takes the first match only; if the collection holds several entries of the type, the
            // later ones are ignored.
            var settings = VariantSettings.OfType<TSettings>().FirstOrDefault();

            // A missing entry gives a new default instance that is not added to the collection, so
            // changes to it are not kept.
            return (settings == null)
                ? new TSettings()
                : settings;
        }




        /// <summary>
        /// Holds an empty settings collection.
        /// </summary>
        private static readonly VariantSettingsCollection s_emptySettings = new VariantSettingsCollection();
    }
}
