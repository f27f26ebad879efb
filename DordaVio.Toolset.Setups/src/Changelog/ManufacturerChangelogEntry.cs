namespace DordaVio.Toolset.Setups.Changelog
{
    using DordaVio.Toolset.Setups.Properties;
    using System;
    using System.IO;

    /// <summary>
    /// Implements a class that maintains a manufacturer changelog entry in a setup.
    /// </summary>
    public sealed class ManufacturerChangelogEntry : ChangelogEntry
    {
        /// <summary>
        /// A value indicating the current version that is persisted on disk.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManufacturerChangelogEntry"/> class.
        /// </summary>
        /// <param name="manufacturerVersion">The manufacturer version.</param>
        /// <param name="version">The version.</param>
        public ManufacturerChangelogEntry(int manufacturerVersion, int version)
            : base(manufacturerVersion, version)
        {
            // PrivateText starts as an empty string rather than null, which lets Write serialize
            // it.
            this.PrivateText = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManufacturerChangelogEntry"/> class.
        /// </summary>
        /// <param name="manufacturerVersion">The manufacturer version.</param>
        /// <param name="version">The version.</param>
        /// <param name="title">The title.</param>
        /// <param name="text">The text.</param>
        /// <param name="privateText">The private text.</param>
        public ManufacturerChangelogEntry(int manufacturerVersion, int version, string title, string text, string privateText)
            : base(manufacturerVersion, version, title, text)
        {
            this.PrivateText = privateText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManufacturerChangelogEntry"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        internal ManufacturerChangelogEntry(BinaryReader reader)
            : base(reader)
        {
            // The base constructor has already read the shared fields when this check runs; a null
            // reader would have made the base constructor throw first.
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // The subclass writes its own version marker after the base fields, so the base layout
            // and this extension can change independently.
            int persistenceVersion = reader.ReadInt32();
            if (persistenceVersion > s_currentVersion)
            {
                throw new PersistenceVersionTooNewException(Resources.PersistenceToolsetVersionTooNew);
            }

            // BinaryWriter.Write(string) rejects null, so PrivateText must not be null when the
            // entry is saved.
            this.PrivateText = reader.ReadString();
        }
        
        /// <summary>
        /// Gets the private text.
        /// </summary>
        /// <value>
        /// The private text.
        /// </value>
        public string PrivateText { get; private set; }

        /// <summary>
        /// Updates the private text.
        /// </summary>
        /// <param name="privateText">The private text.</param>
        public void UpdatePrivateText(string privateText)
        {
            if (this.PrivateText != privateText)
            {
                this.PrivateText = privateText;
                this.NotifyEntryChanged();
            }
        }

        /// <summary>
        /// Writes the log entry to the stream.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public override void Write(BinaryWriter writer)
        {
            // The base fields come first and the subclass block after them; this order matches the
            // reading constructor.
            base.Write(writer);
            
            writer.Write(s_currentVersion);
            writer.Write(this.PrivateText);
        }
    }
}
