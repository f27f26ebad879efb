using System;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Provides a context to an event handler when a metadata-specific
    /// application domain is created. Intentionally not serializable.
    /// </summary>
    public class MetadataAppDomainCreatedEventArgs : EventArgs
    {
        /// <summary>
        /// Readonly, so the key cannot change after the event arguments are built.
        /// </summary>
        private readonly MetadataKey m_key;

        /// <summary>
        /// Internal, so only this assembly can raise the startup event; a null key throws.
        /// </summary>
        internal MetadataAppDomainCreatedEventArgs(MetadataKey key)
            : base()
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            m_key = key;
        }

        /// <summary>
        /// Gets metadata key that can be used to identify the
        /// metadata construct.
        /// </summary>
        public MetadataKey Key
        {
            get { return m_key; }
        }
    }
}
