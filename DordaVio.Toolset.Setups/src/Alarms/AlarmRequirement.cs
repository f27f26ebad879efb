namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Represents a requirement of an alarm resource.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class AlarmRequirement : ResourceRequirement<Alarm>
    {
        /// <summary>
        /// The current version.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmRequirement" /> class.
        /// </summary>
        /// <param name="validation">The key validation requirement.</param>
        /// <param name="fixedRequirements">The fixed requirements.</param>
        public AlarmRequirement(KeyValidation validation = KeyValidation.None, FixedRequirements fixedRequirements = FixedRequirements.None)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        {
        }

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The <see cref="BinaryReader" />.</param>
        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // The version is the first value in the stream and must be read before the base data,
            // matching the order Serialize writes them.
            int version = reader.ReadInt32();
            // Older or equal versions are accepted; a stream written by a newer format is refused
            // instead of being read as garbage.
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
        }

        /// <summary>
        /// Serializes the current element.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter" />.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="writer" /> is null.</exception>
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Writes the version ahead of the base data so Deserialize can check it before reading
            // anything else.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        /// <summary>
        /// Gets or sets the key for this requirement.
        /// </summary>
        /// <value>Alarm key for this requirement.</value>
        public AlarmKey Key
        {
            // Returns null when the stored key is not an AlarmKey, rather than throwing.
            get { return ResourceKey as AlarmKey; }
            set { ResourceKey = value; }
        }

        /// <summary>
        /// Gets the error message to be used when an object that is not an Alarm is assigned to this requirement.
        /// </summary>
        /// <param name="resource">Resource that caused this error.</param>
        /// <returns>Localized error message.</returns>
        protected override string GetWrongResourceTypeErrorMessage(Resource resource)
        {
            if (resource == null)
            {
                throw new ArgumentNullException("resource");
            }

            // The resource name is inserted into the localized text, formatted with the current
            // culture.
            return string.Format(CultureInfo.CurrentCulture, AlarmsResources.ResourceIsNotAnAlarm, resource.Name);
        }

        /// <summary>
        /// Gets the name of the resource type.
        /// </summary>
        /// <returns>Alarm name.</returns>
        protected override string GetResourceTypeDisplayName()
        {
            return AlarmsResources.AlarmTypeName;
        }
    }
}
