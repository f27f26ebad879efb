using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Markup;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a device.
    /// </summary>
    [ContentProperty("Modules")]
    public class Device
    {
        /// <summary>
        /// Gets or sets the name of the device.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name under which the engine can categorize and find
        /// related (to device) artifacts of (meta)data.
        /// </summary>
        /// <value>The name of the metadata namespace.</value>
        /// <remarks>A meta data namespace may have the same name between multiple devices
        /// providing for a unified data set between all related devices. If this property
        /// is not set, then the setup namespace <see cref="Device.Name"/> is used.</remarks>
        public string MetadataName { get; set; }

        /// <summary>
        /// Gets or sets the version of metadata created by a device.
        /// </summary>
        /// <value>The metadata version.</value>
        /// <remarks>This should be incremented for instance, if a device revision changes
        /// only slightly, but not enough to warrant a new metadata namespace (with full revisions).
        /// In particular can this be useful when a device has a change in naming or groups in
        /// various expected data sets providers already registered.</remarks>
        /// <seealso cref="MetadataName"/>
        public int MetadataVersion { get; set; }

        /// <summary>
        /// Returns the <see cref="DeviceModuleCollection"/> of this <see cref="Device"/>.
        /// </summary>
        public DeviceModuleCollection Modules
        {
            get { return this.m_modules; }
        }

        /// <summary>
        /// Gets or sets the device parameters.
        /// </summary>
        public DeviceParameters Parameters
        {
            get; set;
        }

        /// <summary>
        /// Gets the list of <see cref="ILoggingCapacityVariantSettings"/> that this
        /// <see cref="Device"/> knows about, or <see langword="null"/> if 
        /// no storage capacity variants are registered.
        /// </summary>
        public IEnumerable<ILoggingCapacityVariantSettings> LoggingCapacityVariantSettings
        {
            get
            {
                // Read into a local so the null check and the filter use the same reference even
                // if ApplyVariantStream replaces the field in between.
                var settings = m_settings;
                // Null means no variant has been initialized yet, which is different from an empty
                // sequence.
                return settings == null ? null : settings.OfType<ILoggingCapacityVariantSettings>();
            }
        }

        internal Stream CreateVariantStream(Variant description)
        {
            return this.CreateVariant(description);
        }

        protected virtual Stream CreateVariant(Variant description)
        {
            throw new System.NotSupportedException();
        }

        internal void ApplyVariantStream(Stream variant)
        {
            // Defaults are created only on first use; later streams are decoded into the same
            // collection on top of earlier values.
            if (m_settings == null)
                InitializeVariant();

            this.DecodeVariant(variant, m_settings);

            // Every module shares the device's one collection instance, so a change made through
            // one module is seen by all of them.
            foreach (var module in this.Modules)
            {
                module.VariantSettings = m_settings;
            }
        }

        protected virtual void DecodeVariant(Stream variant, VariantSettingsCollection settings)
        {
            throw new System.NotSupportedException();
        }

        internal void InitializeVariant()
        {
            m_settings = CreateDefaultVariant();
        }

        protected virtual VariantSettingsCollection CreateDefaultVariant()
        {
            return new VariantSettingsCollection();
        }

        /// <summary>
        /// Holds the collection of modules.
        /// </summary>
        private readonly DeviceModuleCollection m_modules = new DeviceModuleCollection();

        /// <summary>
        /// Holds the variant settings.
        /// </summary>
        private VariantSettingsCollection m_settings;
    }
}
