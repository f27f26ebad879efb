namespace DordaVio.Toolset.Setups.Changelog
{
    using DordaVio.Toolset.Setups.Properties;
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Implements a class that maintains a changelog entry in a setup.
    /// </summary>
    [DebuggerDisplay("{ManufacturerVersion}:{Version}")]
    public class ChangelogEntry
    {
        /// <summary>
        /// A value indicating the current version that is persisted on disk.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangelogEntry"/> class.
        /// </summary>
        /// <param name="manufacturerVersion">The manufacturer version.</param>
        /// <param name="version">The version.</param>
        /// <param name="title">The title.</param>
        /// <param name="text">The text.</param>
        public ChangelogEntry(int manufacturerVersion, int version, string title, string text)
        {
            // On a new entry Created and LastModified are equal; only a later NotifyEntryChanged
            // moves LastModified forward.
            this.ManufacturerVersion = manufacturerVersion;
            this.Version = version;
            // Timestamps are stored in UTC.
            this.Created = DateTime.UtcNow;
            this.LastModified = this.Created;
            this.Title = title;
            this.Text = text;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangelogEntry"/> class.
        /// </summary>
        /// <param name="manufacturerVersion">The manufacturer version.</param>
        /// <param name="version">The user version.</param>
        public ChangelogEntry(int manufacturerVersion, int version)
            : this(manufacturerVersion, version, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Occurs when something has been changed in the entry.
        /// </summary>
        public event EventHandler EntryChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangelogEntry"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        internal ChangelogEntry(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Each entry starts with its own persistence version. Older versions are accepted and
            // newer ones are rejected, because their layout is unknown here.
            int persistenceVersion = reader.ReadInt32();
            if (persistenceVersion > s_currentVersion)
            {
                throw new PersistenceVersionTooNewException(Resources.PersistenceToolsetVersionTooNew);
            }

            // The fields are read in exactly the order Write emits them; the two must change
            // together.
            this.ManufacturerVersion = reader.ReadInt32();
            this.Version = reader.ReadInt32();
            // ReadDateTime and Write(DateTime) are extensions that are not part of BinaryReader
            // and BinaryWriter; they must stay symmetric.
            this.Created = reader.ReadDateTime();
            this.LastModified = reader.ReadDateTime();
            // BinaryWriter.Write(string) throws on null, so Title and Text must not be null when
            // the entry is saved.
            this.Title = reader.ReadString();
            this.Text = reader.ReadString();
        }

        /// <summary>
        /// Gets the manufacturer version.
        /// </summary>
        /// <value>
        /// The manufacturer version.
        /// </value>
        public int ManufacturerVersion { get; }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public int Version { get; }

        /// <summary>
        /// Gets the created.
        /// </summary>
        /// <value>
        /// The created.
        /// </value>
        public DateTime Created { get; }

        /// <summary>
        /// Gets the last modified.
        /// </summary>
        /// <value>
        /// The last modified.
        /// </value>
        public DateTime LastModified { get; private set; }

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title { get; private set; }

        /// <summary>
        /// Gets the text.
        /// </summary>
        /// <value>
        /// The text.
        /// </value>
        public string Text { get; private set; }

        /// <summary>
        /// Updates the text of the entry.
        /// </summary>
        /// <param name="text">The text.</param>
        public void UpdateText(string text)
        {
            // Setting the same value again raises no event and leaves LastModified unchanged.
            if (this.Text != text)
            {
                this.Text = text;
                this.NotifyEntryChanged();
            }
        }

        /// <summary>
        /// Updates the title of the entry.
        /// </summary>
        /// <param name="title">The title.</param>
        public void UpdateTitle(string title)
        {
            if (this.Title != title)
            {
                this.Title = title;
                this.NotifyEntryChanged();
            }
        }

        /// <summary>
        /// Writes the log entry to the stream.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public virtual void Write(BinaryWriter writer)
        {
            // The persistence version must come first, because the reading constructor checks it
            // before it reads anything else.
            writer.Write(s_currentVersion);
            writer.Write(this.ManufacturerVersion);
            writer.Write(this.Version);
            writer.Write(this.Created);
            writer.Write(this.LastModified);
            writer.Write(this.Title);
            writer.Write(this.Text);
        }

        /// <summary>
        /// Notifies the entry changed.
        /// </summary>
        protected void NotifyEntryChanged()
        {
            // LastModified is set before the event is raised, so handlers already see the new
            // time.
            this.LastModified = DateTime.UtcNow;
            this.EntryChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
