using System;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Telemetry
{
    /// <summary>
    /// Represents a telemetry source used to collected telemetry.
    /// </summary>
    public abstract class Source
    {
        private const int s_currentVersion = 5;

        /// <summary>
        /// Gets the source type.
        /// </summary>
        public abstract SourceType SourceType { get; }

        /// <summary>
        /// Defaults kept when loading data saved before versions 2 and 3.
        /// </summary>
        private bool m_isEnabled = true;
        private string m_name = string.Empty;

        /// <summary>
        /// Initializes a new instance of the Source class.
        /// </summary>
        protected Source()
        {
        }

        internal void Load(BinaryReader reader)
        {
            Deserialize(reader);
        }

        /// <summary>
        /// Deserializes the telemetry source from the specified reader.
        /// </summary>
        /// <param name="reader">The reader to be used to load the telemetry source.</param>
        protected virtual void Deserialize(BinaryReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");

            // The version prefix decides which fields follow. Version 1 carries none, so the
            // defaults of enabled and an empty name remain.
            int version = reader.ReadInt32();
            if (version > s_currentVersion) throw new PersistenceVersionTooNewException(PersistenceVersionTooNew);

            // load properties
            if (version > 1)
            {
                // Fields are assigned directly, so loading bypasses ValidateName and raises no
                // change events.
                m_isEnabled = reader.ReadBoolean();
                if (version > 2)
                {
                    m_name = reader.ReadString();

                    // Version 4 alone stored an extra boolean after the name. It is read and
                    // discarded so that data following this source, such as derived-class fields,
                    // stays aligned.
                    if (version > 3 && version <= 4) reader.ReadBoolean();
                }
            }
        }

        internal void Save(BinaryWriter writer)
        {
            Serialize(writer);
        }

        /// <summary>
        /// Serializes the telemetry source to the specified writer.
        /// </summary>
        /// <param name="writer">The writer to be used to save the telemetry source.</param>
        protected virtual void Serialize(BinaryWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");

            // This always writes the current version and omits the version 4 boolean. The field
            // order must match what Deserialize reads for that version.
            writer.Write(s_currentVersion);

            writer.Write(m_isEnabled);
            writer.Write(m_name);
        }

        /// <summary>
        /// Gets the name of this source.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                // Empty names are also rejected with ArgumentNullException, although loading or
                // the default can still leave the name empty.
                if (String.IsNullOrEmpty(value)) throw new ArgumentNullException("value");

                // Validation runs even when the value equals the current name.
                ValidateName(value);

                if (m_name != value)
                {
                    m_name = value;
                    OnNameChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Checks if the source name is valid. 
        /// Must be overridden in derived class if need to validate source name.
        /// </summary>
        /// <param name="value">The value to set.</param>
        protected virtual void ValidateName(string value)
        {

        }

        /// <summary>
        /// Occurs when the source Name property has changed.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Raises the NameChanged event.
        /// </summary>
        /// <param name="args">The event data.</param>
        protected virtual void OnNameChanged(EventArgs args)
        {
            if (NameChanged != null) NameChanged(this, args);
        }

        /// <summary>
        /// Gets or sets whether or not this source is enabled and should send data.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return m_isEnabled;
            }
            set
            {
                // Assigning the current value raises no event.
                if (m_isEnabled != value)
                {
                    m_isEnabled = value;
                    OnIsEnabledChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the IsEnabled property has changed.
        /// </summary>
        public event EventHandler IsEnabledChanged;

        /// <summary>
        /// Raises the IsEnabledChanged event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnIsEnabledChanged(EventArgs e)
        {
            if (IsEnabledChanged != null) IsEnabledChanged(this, e);
        }

        /// <summary>
        /// Gets the error message to display when a new persistence version is detected.
        /// </summary>
        protected static string PersistenceVersionTooNew
        {
            get
            {
                return Properties.Resources.PersistenceVersionTooNew;
            }
        }
    }
}
